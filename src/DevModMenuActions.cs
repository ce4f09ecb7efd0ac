/*
 * Builds and sends moderator and developer commands for a multiplayer match: bans, bomb-mode
 * timing and phases, friendly fire, currency and XP grants, weapon drops and gifts, forced spawns,
 * kills, flashes, teleports, room chat and a killfeed icon upload. Most actions first pass a
 * DevModAccess.Gate check. They then go to the game server as a JSON message of type
 * dev_mod_action, sent through PlayerStatusManager's gameServerClient, with action-specific fields
 * merged in by SendDevPayload. Effects that must show at once are also applied locally or pushed
 * to the target's owner with Photon RPCs. The Handle and ApplyDevTeleportMode methods are the
 * receiving side. Players are found through the local Photon player's TagObject or through each
 * owner's "userId" custom property.
 */
using System;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using ExitGames.Client.Photon;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;

public static class DevModMenuActions
{
    /// <summary>
    /// Set true only while ForceSpawnSelf is inside gm.SpawnPlayer, and reset in a finally block
    /// even if spawning throws.
    /// </summary>
    internal static bool DevForceSpawnBypass;

    /// <summary>
    /// Non-positive ids are dropped silently. A duration of 0 is passed, so no durationMinutes
    /// field is added to the message.
    /// </summary>
    public static void BanUserPermanent(int targetUserId, string targetNick, string reason)
    {
        if (targetUserId <= 0)
            return;
        SendBanPayload("ban_user", targetUserId, targetNick, reason, 0);
    }

    /// <summary>
    /// Both the id and the duration must be positive; for example, 60 minutes sends action
    /// temp_ban_user with durationMinutes 60.
    /// </summary>
    public static void BanUserTemporary(int targetUserId, string targetNick, string reason, int durationMinutes)
    {
        if (targetUserId <= 0 || durationMinutes <= 0)
            return;
        SendBanPayload("temp_ban_user", targetUserId, targetNick, reason, durationMinutes);
    }

    /// <summary>
    /// Sends unban_user with the same payload shape as a permanent ban.
    /// </summary>
    public static void UnbanUser(int targetUserId, string targetNick, string reason)
    {
        if (targetUserId <= 0)
            return;
        SendBanPayload("unban_user", targetUserId, targetNick, reason, 0);
    }

    /// <summary>
    /// Returns false when the ban gate fails or the server client is missing or not ready, and true
    /// once the message is handed to SendServerMessage. The reply callback ignores its argument, so
    /// true only means the message was sent. Unlike SendDevPayload, this checks only the "ban"
    /// gate, not a gate named after the action.
    /// </summary>
    private static bool SendBanPayload(string action, int targetUserId, string targetNick, string reason, int durationMinutes)
    {
        if (!DevModAccess.Gate("ban"))
            return false;
        PlayerStatusManager mgr = PlayerStatusManager.Instance;
        if (mgr?.gameServerClient == null || !mgr.gameServerClient.IsReadyToSend)
            return false;
        // An empty nick becomes "ID 42" for user 42, and the admin nick falls back to "Mod"
        // outside a room. A blank reason is replaced by a fixed default text; any other reason is
        // trimmed.
        JObject payload = new JObject
        {
            ["type"] = "dev_mod_action",
            ["action"] = action,
            ["targetUserId"] = targetUserId,
            ["targetNick"] = string.IsNullOrEmpty(targetNick) ? $"ID {targetUserId}" : targetNick,
            ["adminNick"] = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.NickName : "Mod",
            ["adminUserId"] = SessionManager.ResolveUserId(),
            ["reason"] = string.IsNullOrWhiteSpace(reason) ? "Нарушение правил" : reason.Trim()
        };
        // Only temporary bans carry a duration field; zero leaves it out.
        if (durationMinutes > 0)
            payload["durationMinutes"] = durationMinutes;
        mgr.gameServerClient.SendServerMessage(payload, _ => { });
        return true;
    }

    /// <summary>
    /// Passes the bm_mod gate here and then the bm_admin_freeze gate inside SendDevPayload, so both
    /// must allow it.
    /// </summary>
    public static void BmAdminFreezeAll(bool enabled)
    {
        if (!DevModAccess.Gate("bm_mod"))
            return;
        SendDevPayload("bm_admin_freeze", new JObject { ["enabled"] = enabled });
    }

    /// <summary>
    /// A zero delta is ignored because it changes nothing; negative values are sent unchanged.
    /// </summary>
    public static void BmAddPhaseTime(int deltaSec)
    {
        if (!DevModAccess.Gate("bm_mod"))
            return;
        if (deltaSec == 0)
            return;
        SendDevPayload("bm_add_phase_time", new JObject { ["delta"] = deltaSec });
    }

    /// <summary>
    /// Same rules as BmAddPhaseTime, using the bm_add_bomb_time action.
    /// </summary>
    public static void BmAddBombTime(int deltaSec)
    {
        if (!DevModAccess.Gate("bm_mod"))
            return;
        if (deltaSec == 0)
            return;
        SendDevPayload("bm_add_bomb_time", new JObject { ["delta"] = deltaSec });
    }

    /// <summary>
    /// BmForceFreezePhase and BmForceActivePhase share the bm_set_phase action and differ only in
    /// the phase string.
    /// </summary>
    public static void BmForceFreezePhase()
    {
        if (!DevModAccess.Gate("bm_mod"))
            return;
        SendDevPayload("bm_set_phase", new JObject { ["phase"] = "freeze" });
    }

    public static void BmForceActivePhase()
    {
        if (!DevModAccess.Gate("bm_mod"))
            return;
        SendDevPayload("bm_set_phase", new JObject { ["phase"] = "active" });
    }

    /// <summary>
    /// Returns SendDevPayload's result, so false means a gate denied it or the server client was
    /// not ready.
    /// </summary>
    public static bool SendFriendlyFireState(bool enabled)
    {
        if (!DevModAccess.Gate("ff"))
            return false;
        return SendDevPayload("friendly_fire", new JObject { ["enabled"] = enabled });
    }

    /// <summary>
    /// Only add_skin gets the extra skin_grant gate here; every action still passes its own gate in
    /// SendDevPayload. Each argument is added only when it differs from its default: id above 0,
    /// delta not 0, non-empty strings, skin template 0 or more. So SendDevAction("add_gold", 7,
    /// 100) sends targetUserId 7 and delta 100 and nothing else.
    /// </summary>
    public static bool SendDevAction(string action, int targetUserId = 0, int delta = 0, string phase = null, string side = null, int skinTemplateId = -1)
    {
        if (action == "add_skin" && !DevModAccess.Gate("skin_grant"))
            return false;
        JObject extras = new JObject();
        if (targetUserId > 0)
            extras["targetUserId"] = targetUserId;
        if (delta != 0)
            extras["delta"] = delta;
        if (!string.IsNullOrEmpty(phase))
            extras["phase"] = phase;
        if (!string.IsNullOrEmpty(side))
            extras["side"] = side;
        if (skinTemplateId >= 0)
            extras["skinTemplateId"] = skinTemplateId;
        // An empty extras object is passed as null, so SendDevPayload skips the merge.
        return SendDevPayload(action, extras.Count > 0 ? extras : null);
    }

    /// <summary>Индекс 0…N в массиве skins, не instance id инвентаря.</summary>
    public static Skin GetGameSkinByTemplateId(int templateId)
    {
        // Bounds check against skins.Length: with five skins, template 3 returns skins[3] and
        // template 5 returns null.
        Inventory inv = Inventory.GetActive();
        if (inv?.skins == null || templateId < 0 || templateId >= inv.skins.Length)
            return null;
        return inv.skins[templateId];
    }

    /// <summary>
    /// Negative input gives -1. With no active inventory, or when the inventory cannot map the
    /// number, the input comes back unchanged. The result is therefore either the inventory's
    /// mapping or the original number.
    /// </summary>
    public static int ResolveSkinTemplateId(int skinOrInstanceId)
    {
        if (skinOrInstanceId < 0)
            return -1;
        Inventory inv = Inventory.GetActive();
        if (inv == null)
            return skinOrInstanceId;
        // A non-negative result from the inventory is taken as the template id for the given
        // number.
        int resolved = inv.ResolveSkinTemplateId(skinOrInstanceId);
        if (resolved >= 0)
            return resolved;
        if (WeaponSkinVisual.Resolve(skinOrInstanceId).found)
            return skinOrInstanceId;
        return skinOrInstanceId;
    }

    /// <summary>
    /// Sends a normal gn_bomb_plant_request straight through GameManager rather than as a
    /// dev_mod_action. It carries the local player's position, facing yaw and the nearest site
    /// letter.
    /// </summary>
    public static void FastPlantBomb()
    {
        if (!DevModAccess.Gate("fast_plant"))
            return;
        if (GameManager.instance == null)
            return;
        PlayerMovementController pmc = FindLocalMovement();
        if (pmc == null)
            return;
        Vector3 pos = pmc.transform.position;
        string site = InvokeSiteLetter(pos);
        GameManager.instance.SendGameServerPayload(new JObject
        {
            ["type"] = "gn_bomb_plant_request",
            ["site"] = site,
            ["worldPos"] = new JObject { ["x"] = pos.x, ["y"] = pos.y, ["z"] = pos.z },
            ["plantYaw"] = pmc.transform.eulerAngles.y
        });
    }

    /// <summary>
    /// Finds the BombZone with the smallest squared distance to pos; squaring skips the square root
    /// and keeps the same order. It returns "B" if that zone's object name contains a B in either
    /// case, and "A" otherwise or when there are no zones.
    /// </summary>
    private static string InvokeSiteLetter(Vector3 pos)
    {
        BombZone[] zones = UnityEngine.Object.FindObjectsByType<BombZone>(FindObjectsSortMode.None);
        BombZone best = null;
        float bestD = float.MaxValue;
        foreach (BombZone z in zones)
        {
            // Destroyed Unity objects compare equal to null and are skipped here.
            if (z == null)
                continue;
            float dist = (z.transform.position - pos).sqrMagnitude;
            if (dist < bestD)
            {
                bestD = dist;
                best = z;
            }
        }

        if (best == null)
            return "A";
        string name = best.name;
        if (name.IndexOf('B') >= 0 || name.IndexOf('b') >= 0)
            return "B";
        return "A";
    }

    /// <summary>
    /// Sends the standard defuse request through SendBombPayload with devOverride false, so the
    /// payload carries only its type.
    /// </summary>
    public static void FastDefuseBomb()
    {
        if (!DevModAccess.Gate("fast_defuse"))
            return;
        SendBombPayload(new JObject { ["type"] = "gn_bomb_defuse_request" }, devOverride: false);
    }

    /// <summary>
    /// Unlike FastPlantBomb, this goes through the dev action channel. With DevBombAnywhere set,
    /// the site is sent as "DEV" instead of the nearest zone letter. allowOutsideBm is true when
    /// either DevBombAnywhere or DevBombInTdm is on.
    /// </summary>
    public static void DevPlantBombHere()
    {
        if (!DevModAccess.Gate("bomb_admin"))
            return;
        if (GameManager.instance == null)
            return;
        PlayerMovementController pmc = FindLocalMovement();
        if (pmc == null)
            return;
        Vector3 pos = pmc.transform.position;
        SendDevPayload("bomb_plant", new JObject
        {
            ["site"] = DevModMenu.DevBombAnywhere ? "DEV" : InvokeSiteLetter(pos),
            ["worldPos"] = new JObject { ["x"] = pos.x, ["y"] = pos.y, ["z"] = pos.z },
            ["plantYaw"] = pmc.transform.eulerAngles.y,
            ["allowOutsideBm"] = DevModMenu.DevBombAnywhere || DevModMenu.DevBombInTdm
        });
    }

    /// <summary>
    /// DevInstantExplodeBomb and DevInstantDefuseBomb send an action with no extra fields after the
    /// bomb_admin gate.
    /// </summary>
    public static void DevInstantExplodeBomb()
    {
        if (!DevModAccess.Gate("bomb_admin"))
            return;
        SendDevPayload("bomb_explode");
    }

    public static void DevInstantDefuseBomb()
    {
        if (!DevModAccess.Gate("bomb_admin"))
            return;
        SendDevPayload("bomb_defuse");
    }

    /// <summary>
    /// Adds devOverride only when asked, and does nothing if there is no GameManager instance.
    /// </summary>
    private static void SendBombPayload(JObject payload, bool devOverride)
    {
        if (devOverride)
            payload["devOverride"] = true;
        GameManager.instance?.SendGameServerPayload(payload);
    }

    /// <summary>
    /// weaponId indexes GameManager.AllGameWeapons and must be within its length. Grenades get 1
    /// round and no reserve; other weapons get 30 and 3. Any negative skin id is normalised to -1
    /// before the drop.
    /// </summary>
    public static void DropWeaponFromList(int weaponId, WeaponClass wClass, int skinTemplateId)
    {
        if (!DevModAccess.Gate("drop_list"))
            return;
        GameManager gm = GameManager.instance;
        if (gm?.AllGameWeapons == null || weaponId < 0 || weaponId >= gm.AllGameWeapons.Length)
            return;
        Weapon weapon = gm.AllGameWeapons[weaponId];
        int ammo = 30;
        int reserve = 3;
        if (GrenadeUtil.IsGrenadeWeapon(weapon))
        {
            ammo = 1;
            reserve = 0;
        }

        int skin = skinTemplateId >= 0 ? skinTemplateId : -1;
        DevModMenu.DropWeaponBypassingBlocks(weaponId, wClass, ammo, reserve, skin);
    }

    /// <summary>
    /// Gives the weapon to the local player's PlayerWeaponManager and equips it right after the
    /// give, using the same ammo rules as DropWeaponFromList.
    /// </summary>
    public static void GiveWeaponToLocalFromList(int weaponId, int skinTemplateId)
    {
        if (!DevModAccess.Gate("drop_list"))
            return;
        PlayerMovementController pmc = FindLocalMovement();
        if (pmc == null)
            return;
        PlayerWeaponManager mgr = pmc.GetComponent<PlayerWeaponManager>();
        if (mgr == null)
            return;
        GameManager gm = GameManager.instance;
        if (gm?.AllGameWeapons == null || weaponId < 0 || weaponId >= gm.AllGameWeapons.Length)
            return;
        Weapon weapon = gm.AllGameWeapons[weaponId];
        int ammo = 30;
        int reserve = 3;
        if (GrenadeUtil.IsGrenadeWeapon(weapon))
        {
            ammo = 1;
            reserve = 0;
        }

        // A skin template made for a different weapon is rejected with a warning, and the weapon
        // is given unskinned. A template the inventory cannot look up still passes through,
        // because s is then null.
        int skin = -1;
        if (skinTemplateId >= 0)
        {
            Skin s = GetGameSkinByTemplateId(skinTemplateId);
            if (s != null && s.weapoID != weaponId)
            {
                Debug.LogWarning($"[DevMod] скин tpl={skinTemplateId} для оружия {s.weapoID}, а выдаём {weaponId}");
                skin = -1;
            }
            else
                skin = skinTemplateId;
        }

        mgr.GiveWeaponWithState(weaponId, ammo, reserve, skin, true);
        mgr.EquipWeaponByID(weaponId);
    }

    /// <summary>
    /// Updates the local balance at once, then reports the same delta to the server for the
    /// resolved user. The local value is floored at 0: with 50 gold and a delta of -80, the client
    /// shows 0 while the server is still sent -80.
    /// </summary>
    public static void ApplyLocalGoldDelta(int delta)
    {
        if (!DevModAccess.Gate("gold"))
            return;
        Inventory inv = Inventory.GetActive();
        if (inv == null)
            return;
        int target = Mathf.Max(0, inv.money + delta);
        inv.SyncMoneyFromServer(target);
        SendDevAction("add_gold", SessionManager.ResolveUserId(), delta);
    }

    /// <summary>
    /// Same flow as gold, using rubles and the add_rubles action; it also uses the gold gate.
    /// </summary>
    public static void ApplyLocalRublesDelta(int delta)
    {
        if (!DevModAccess.Gate("gold"))
            return;
        Inventory inv = Inventory.GetActive();
        if (inv == null)
            return;
        inv.SyncRublesFromServer(Mathf.Max(0, inv.rubles + delta));
        SendDevAction("add_rubles", SessionManager.ResolveUserId(), delta);
    }

    /// <summary>
    /// The starting total is the larger of the ProfileManager cache and PlayerStatusManager's
    /// lifetime XP. With 1200 and 1250 cached and a delta of -300, the new total is 950. Only
    /// positive deltas are passed as match gain, and the fallback path always passes 0 gain.
    /// </summary>
    public static void ApplyLocalXpDelta(int delta)
    {
        if (!DevModAccess.Gate("gold"))
            return;
        int uid = SessionManager.ResolveUserId();
        int priorTotal = ProfileManager.GetCachedTotalXp();
        if (PlayerStatusManager.Instance != null)
            priorTotal = Mathf.Max(priorTotal, PlayerStatusManager.Instance.cachedTotalLifetimeXp);
        int targetTotal = Mathf.Max(0, priorTotal + delta);
        if (ProfileManager.instance != null)
            ProfileManager.instance.ApplyMatchXpTotal(targetTotal, delta > 0 ? delta : 0);
        else
            PlayerStatusManager.Instance?.ApplyMatchXpTotal(targetTotal, 0);
        SendDevAction("add_xp", uid, delta);
    }

    /// <summary>
    /// Requires a GameManager and an active room. It opens spawning by setting CanSpawn and
    /// MatchActive, and lets PlayerStats and, in bomb mode, BombManager prepare for a forced
    /// respawn. It then resolves a team name and calls SpawnPlayer with DevForceSpawnBypass raised.
    /// </summary>
    public static void ForceSpawnSelf()
    {
        if (!DevModAccess.Gate("spawn"))
            return;
        GameManager gm = GameManager.instance;
        if (gm == null || !MultiplayerNetwork.inRoom)
            return;
        gm.CanSpawn = true;
        gm.MatchActive = true;
        GameObject tag = MultiplayerNetwork.player != null
            ? MultiplayerNetwork.player.TagObject as GameObject
            : null;
        if (tag != null)
        {
            PlayerStats stats = tag.GetComponent<PlayerStats>();
            stats?.PrepareDevModForceRespawn();
        }

        if (gm.IsBombGameModeActive())
        {
            BombManager bombMgr = BombManager.Instance;
            bombMgr?.PrepareDevModForceRespawn();
        }

        string team = ResolveLocalSpawnTeam(gm);
        DevForceSpawnBypass = true;
        try
        {
            gm.SpawnPlayer(team);
        }
        finally
        {
            DevForceSpawnBypass = false;
        }
    }

    /// <summary>
    /// Tries, in order, the GameManager's current team, the network's assigned team string, then
    /// the Photon player's team, lowercasing each. If all are none or empty, it returns "red".
    /// </summary>
    private static string ResolveLocalSpawnTeam(GameManager gm)
    {
        if (gm.CurrentTeam != MultiplayerTeams.Team.none)
            return gm.CurrentTeam.ToString().ToLowerInvariant();
        if (!string.IsNullOrEmpty(MultiplayerNetwork.assignedTeam))
            return MultiplayerNetwork.assignedTeam.ToLowerInvariant();
        MultiplayerTeams.Team photonTeam = MultiplayerNetwork.player != null
            ? MultiplayerNetwork.player.GetTeam()
            : MultiplayerTeams.Team.none;
        if (photonTeam != MultiplayerTeams.Team.none)
            return photonTeam.ToString().ToLowerInvariant();
        return "red";
    }

    /// <summary>
    /// Checks the target's admin level against the caller's before anything is sent. The server
    /// gets kill_player only when the target has a positive userId. The local effect then happens
    /// directly when the target's view is ours, or through an RPC to the view's owner, so it runs
    /// even for targets without a userId.
    /// </summary>
    public static void ForceKillPlayer(PlayerStats target)
    {
        if (!DevModAccess.Gate("kill"))
            return;
        if (target == null)
            return;
        int targetLevel = DevModAccess.GetPlayerAdminLevel(target.PlayerPhotonView?.owner);
        if (!DevModAccess.CanForceKillTarget(targetLevel))
        {
            Debug.LogWarning($"[DevMod] kill denied: target admin lvl {targetLevel}, yours {DevModAccess.AdminLevel}");
            return;
        }

        int killerActor = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.ID : 0;
        // The weapon fields come from what the local player currently holds, falling back to 0,
        // "Weapon" and -1.
        ResolveLocalKillerWeapon(out int weaponId, out string weaponName, out int skinId);
        int targetUserId = ResolveUserIdFromStats(target);
        if (targetUserId > 0)
        {
            SendDevPayload("kill_player", new JObject
            {
                ["targetUserId"] = targetUserId,
                ["weaponId"] = weaponId,
                ["weaponName"] = weaponName ?? "Weapon",
                ["skinId"] = skinId
            });
        }

        if (target.PlayerPhotonView != null && target.PlayerPhotonView.isMine)
        {
            target.DevModForceKill(killerActor, weaponId, weaponName, skinId);
            return;
        }

        if (target.PlayerPhotonView != null)
        {
            target.PlayerPhotonView.RPC("DevMod_ForceKillRpc", target.PlayerPhotonView.owner,
                killerActor, weaponId, weaponName ?? "Weapon", skinId);
        }
    }

    /// <summary>
    /// Duration is clamped to 0.5–8 seconds and peak to 0.5–1, so duration 20 with peak 0.2 sends 8
    /// and 0.5. For a local target, the flash shows only if CanDevHazardAffectLocal allows the
    /// caller's own admin level. Remote owners receive the caller's level with the RPC.
    /// </summary>
    public static void ForceBlindPlayer(PlayerStats target, float duration = 5.5f, float peak = 0.95f)
    {
        if (!DevModAccess.Gate("flash"))
            return;
        if (target == null)
            return;
        duration = Mathf.Clamp(duration, 0.5f, 8f);
        peak = Mathf.Clamp(peak, 0.5f, 1f);
        int targetUserId = ResolveUserIdFromStats(target);
        if (targetUserId > 0)
        {
            SendDevPayload("force_flash", new JObject
            {
                ["targetUserId"] = targetUserId,
                ["duration"] = duration,
                ["peak"] = peak
            });
        }

        if (target.PlayerPhotonView != null && target.PlayerPhotonView.isMine)
        {
            if (DevModMenu.CanDevHazardAffectLocal(DevModAccess.AdminLevel))
                InGameUI.instance?.ShowFlashBlindEffect(peak, duration, 0);
            return;
        }

        if (target.PlayerPhotonView != null)
        {
            target.PlayerPhotonView.RPC("DevMod_ForceFlashRpc", target.PlayerPhotonView.owner, peak, duration, DevModAccess.AdminLevel);
        }
    }

    /// <summary>
    /// Outputs are set to defaults first, so every early return leaves usable values. It falls back
    /// to PlayerWeaponManager.instance when no local movement component is found.
    /// </summary>
    private static void ResolveLocalKillerWeapon(out int weaponId, out string weaponName, out int skinId)
    {
        weaponId = 0;
        weaponName = "Weapon";
        skinId = -1;
        PlayerMovementController pmc = FindLocalMovement();
        PlayerWeaponManager mgr = pmc != null
            ? pmc.GetComponent<PlayerWeaponManager>()
            : PlayerWeaponManager.instance;
        if (mgr?.CurrentWeapon == null)
            return;
        PlayerWeapon weapon = mgr.CurrentWeapon.GetComponent<PlayerWeapon>();
        if (weapon == null)
            return;
        weaponId = weapon.WeaponID;
        weaponName = string.IsNullOrEmpty(weapon.WeaponName) ? "Weapon" : weapon.WeaponName;
        skinId = weapon.CurrentWeaponSkinID;
    }

    /// <summary>
    /// Same pattern as ForceKillPlayer: a server message when a userId is known, then either
    /// ForceSpawnSelf for the local view or an RPC to the owner. ForceSpawnSelf checks the spawn
    /// gate a second time.
    /// </summary>
    public static void ForceRespawnPlayer(PlayerStats target)
    {
        if (!DevModAccess.Gate("spawn"))
            return;
        if (target == null)
            return;
        int targetUserId = ResolveUserIdFromStats(target);
        if (targetUserId > 0)
        {
            SendDevPayload("force_spawn", new JObject { ["targetUserId"] = targetUserId });
        }

        if (target.PlayerPhotonView != null && target.PlayerPhotonView.isMine)
        {
            ForceSpawnSelf();
            return;
        }

        if (target.PlayerPhotonView != null)
        {
            target.PlayerPhotonView.RPC("DevMod_ForceRespawnRpc", target.PlayerPhotonView.owner);
        }
    }

    /// <summary>
    /// Applies a kill arriving for the local player. It maps the killer's userId to a Photon actor
    /// id by scanning the player list for a matching "userId" custom property. If nothing matches,
    /// or killerUserId is not positive, the actor stays 0.
    /// </summary>
    public static void HandleDevForceKill(int killerUserId, int weaponId, string weaponName, int killerSkinId)
    {
        if (!TryGetLocalStats(out PlayerStats stats, out _))
            return;
        int killerActor = 0;
        if (killerUserId > 0)
        {
            foreach (MultiplayerPlayer p in MultiplayerNetwork.playerList)
            {
                if (p?.CustomProperties != null && p.CustomProperties.ContainsKey("userId") &&
                    int.TryParse(p.CustomProperties["userId"].ToString(), out int uid) && uid == killerUserId)
                {
                    killerActor = p.ID;
                    break;
                }
            }
        }

        stats.DevModForceKill(killerActor, weaponId, weaponName, killerSkinId);
    }

    /// <summary>
    /// The flash applies only when the local player has stats and CanDevHazardAffectLocal accepts
    /// the attacker's admin level, which defaults to 0.
    /// </summary>
    public static void HandleDevForceFlash(float peak, float duration, int attackerAdminLevel = 0)
    {
        if (!TryGetLocalStats(out PlayerStats stats, out _))
            return;
        if (!DevModMenu.CanDevHazardAffectLocal(attackerAdminLevel))
            return;
        InGameUI.instance?.ShowFlashBlindEffect(peak, duration, 0);
    }

    /// <summary>
    /// Looks on the local Photon player's TagObject first, then in its children, including inactive
    /// ones. Success depends only on finding PlayerStats, so pmc may still be null when this
    /// returns true.
    /// </summary>
    internal static bool TryGetLocalStats(out PlayerStats stats, out PlayerMovementController pmc)
    {
        stats = null;
        pmc = null;
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
            return false;
        GameObject tag = MultiplayerNetwork.player.TagObject as GameObject;
        if (tag == null)
            return false;
        stats = tag.GetComponent<PlayerStats>() ?? tag.GetComponentInChildren<PlayerStats>(true);
        pmc = tag.GetComponent<PlayerMovementController>() ?? tag.GetComponentInChildren<PlayerMovementController>(true);
        return stats != null;
    }

    /// <summary>
    /// Each dev action is gated by its own action name and then needs a ready server client. Extras
    /// are copied over the base fields, so an extras key named type or action replaces that field.
    /// Returns true once sent, without waiting for a reply.
    /// </summary>
    public static bool SendDevPayload(string action, JObject extras = null)
    {
        if (!DevModAccess.Gate(action))
            return false;
        PlayerStatusManager mgr = PlayerStatusManager.Instance;
        if (mgr?.gameServerClient == null || !mgr.gameServerClient.IsReadyToSend)
            return false;

        JObject payload = new JObject
        {
            ["type"] = "dev_mod_action",
            ["action"] = action
        };
        if (extras != null)
        {
            foreach (JProperty prop in extras.Properties())
                payload[prop.Name] = prop.Value;
        }

        mgr.gameServerClient.SendServerMessage(payload, _ => { });
        return true;
    }

    /// <summary>
    /// Blank text is ignored. The message goes to the server as room_chat. If SendDevPayload
    /// returns false, for example because the server client is missing or not ready, the text is
    /// broadcast over Photon instead.
    /// </summary>
    public static void SendRoomChat(string text, string style, bool asSystem)
    {
        if (!DevModAccess.Gate("room_chat"))
            return;
        if (string.IsNullOrWhiteSpace(text))
            return;

        string nick = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.NickName : "Dev";
        int senderUserId = SessionManager.ResolveUserId();

        if (!SendDevPayload("room_chat", new JObject
        {
            ["text"] = text.Trim(),
            ["style"] = string.IsNullOrEmpty(style) ? "normal" : style,
            ["asSystem"] = asSystem,
            ["senderNick"] = nick,
            ["senderUserId"] = senderUserId
        }))
            BroadcastChatViaPhoton(text, style, asSystem, nick, senderUserId);
    }

    /// <summary>
    /// Formats the line through DevModMenu and sends RPC_DevBroadcastChat to NetworkTargets.All.
    /// Nothing happens outside a room or without the GameManager's view.
    /// </summary>
    private static void BroadcastChatViaPhoton(string text, string style, bool asSystem, string nick, int senderUserId = 0)
    {
        if (GameManager.instance?.GameManagerPhotonView == null || !MultiplayerNetwork.inRoom)
            return;
        string line = DevModMenu.FormatDevChatTextPublic(text, style, asSystem, nick, senderUserId);
        GameManager.instance.GameManagerPhotonView.RPC("RPC_DevBroadcastChat", NetworkTargets.All, line, asSystem);
    }

    /// <summary>
    /// Reports the teleport to the server, then applies the local side at once, with the local user
    /// as admin.
    /// </summary>
    public static void TeleportToPlayer(int targetUserId, string mode)
    {
        if (!DevModAccess.Gate("teleport"))
            return;
        if (targetUserId <= 0)
            return;

        SendDevPayload("teleport", new JObject
        {
            ["targetUserId"] = targetUserId,
            ["mode"] = mode
        });

        int localUid = SessionManager.ResolveUserId();
        ApplyDevTeleportMode(mode, localUid, targetUserId);
    }

    /// <summary>
    /// A target with a userId goes through TeleportToPlayer. Without one, both movement components
    /// are moved directly on this client. The mode defaults to goto and is matched
    /// case-insensitively; unknown modes do nothing.
    /// </summary>
    public static void TeleportToPlayerStats(PlayerStats target, string mode)
    {
        if (target == null)
            return;
        int targetUserId = ResolveUserIdFromStats(target);
        if (targetUserId > 0)
        {
            TeleportToPlayer(targetUserId, mode);
            return;
        }

        PlayerMovementController localPmc = FindLocalMovement();
        PlayerMovementController targetPmc = GetMovement(target);
        if (localPmc == null || targetPmc == null)
            return;

        mode = string.IsNullOrEmpty(mode) ? "goto" : mode.ToLowerInvariant();
        if (mode == "goto")
        {
            // goto places the caller 1.2 units behind the target and 0.15 up, facing the target's
            // way.
            Vector3 dest = targetPmc.transform.position - targetPmc.transform.forward * 1.2f + Vector3.up * 0.15f;
            ApplyTeleport(localPmc, dest, targetPmc.transform.eulerAngles.y);
        }
        else if (mode == "bring")
        {
            // bring places the target 1.2 units to the caller's right, facing the caller's way.
            Vector3 dest = localPmc.transform.position + localPmc.transform.right * 1.2f + Vector3.up * 0.15f;
            ApplyTeleport(targetPmc, dest, localPmc.transform.eulerAngles.y);
        }
        else if (mode == "swap")
        {
            // Both poses are read before either move, so the second teleport does not see the
            // first one's result.
            Vector3 posA = localPmc.transform.position;
            Vector3 posT = targetPmc.transform.position;
            float yawA = localPmc.transform.eulerAngles.y;
            float yawT = targetPmc.transform.eulerAngles.y;
            ApplyTeleport(localPmc, posT + Vector3.up * 0.15f, yawT);
            ApplyTeleport(targetPmc, posA + Vector3.up * 0.15f, yawA);
        }
    }

    /// <summary>
    /// Looks up the admin's and the target's stats by userId, then lets ApplyDevTeleportModeLocal
    /// decide whether the local player should move.
    /// </summary>
    public static void ApplyDevTeleportMode(string mode, int adminUserId, int targetUserId)
    {
        int localUid = SessionManager.ResolveUserId();
        PlayerMovementController localPmc = FindLocalMovement();
        if (localPmc == null)
            return;

        PlayerStats targetStats = FindStatsByUserId(targetUserId);
        PlayerStats adminStats = FindStatsByUserId(adminUserId);
        PlayerMovementController adminPmc = adminStats != null ? GetMovement(adminStats) : null;
        PlayerMovementController targetPmc = targetStats != null ? GetMovement(targetStats) : null;
        ApplyDevTeleportModeLocal(mode, localPmc, targetStats, localUid, adminUserId, targetUserId, adminPmc, targetPmc);
    }

    /// <summary>
    /// Only ever moves the local player. goto applies when the local user is the admin, and bring
    /// when the local user is the target. swap applies to either side, each moving to the other
    /// party's pose. Other combinations and unknown modes return without moving.
    /// </summary>
    private static void ApplyDevTeleportModeLocal(string mode, PlayerMovementController localPmc, PlayerStats targetStats, int localUid,
        int adminUserId, int targetUserId = 0, PlayerMovementController adminPmc = null, PlayerMovementController targetPmc = null)
    {
        if (localPmc == null)
            return;

        mode = string.IsNullOrEmpty(mode) ? "goto" : mode.ToLowerInvariant();
        if (targetPmc == null)
            targetPmc = targetStats != null ? GetMovement(targetStats) : null;

        if (mode == "goto" && localUid == adminUserId && targetPmc != null)
        {
            Vector3 dest = targetPmc.transform.position - targetPmc.transform.forward * 1.2f + Vector3.up * 0.15f;
            ApplyTeleport(localPmc, dest, targetPmc.transform.eulerAngles.y);
            return;
        }

        if (mode == "bring" && localUid == targetUserId && adminPmc != null)
        {
            Vector3 dest = adminPmc.transform.position + adminPmc.transform.right * 1.2f + Vector3.up * 0.15f;
            ApplyTeleport(localPmc, dest, adminPmc.transform.eulerAngles.y);
            return;
        }

        if (mode == "swap" && (localUid == adminUserId || localUid == targetUserId))
        {
            if (adminPmc != null && targetPmc != null)
            {
                Vector3 adminPos = adminPmc.transform.position;
                Vector3 targetPos = targetPmc.transform.position;
                float adminYaw = adminPmc.transform.eulerAngles.y;
                float targetYaw = targetPmc.transform.eulerAngles.y;
                if (localUid == adminUserId)
                    ApplyTeleport(localPmc, targetPos + Vector3.up * 0.15f, targetYaw);
                else if (localUid == targetUserId)
                    ApplyTeleport(localPmc, adminPos + Vector3.up * 0.15f, adminYaw);
            }
        }
    }

    /// <summary>
    /// The CharacterController is disabled while the transform is set and re-enabled afterward,
    /// since an enabled CharacterController can override a direct position change. Rotation keeps
    /// only yaw, so the body stays upright.
    /// </summary>
    public static void ApplyTeleport(PlayerMovementController pmc, Vector3 worldPos, float yaw)
    {
        if (pmc == null)
            return;
        CharacterController cc = pmc.controller;
        if (cc != null)
            cc.enabled = false;
        pmc.transform.position = worldPos;
        pmc.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (cc != null)
            cc.enabled = true;
    }

    public static PlayerMovementController FindLocalMovement()
    {
        return FindLocalMovementInternal();
    }

    /// <summary>
    /// Returns null outside a room or when the local player has no GameObject TagObject. Otherwise
    /// it searches the object, then its children, including inactive ones.
    /// </summary>
    private static PlayerMovementController FindLocalMovementInternal()
    {
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
            return null;
        GameObject tag = MultiplayerNetwork.player.TagObject as GameObject;
        if (tag == null)
            return null;
        return tag.GetComponent<PlayerMovementController>() ??
               tag.GetComponentInChildren<PlayerMovementController>(true);
    }

    /// <summary>
    /// Scans BotNavSync's cached live PlayerStats, skipping client bots, and returns the first
    /// whose owner's userId matches. Ids of 0 or less give null.
    /// </summary>
    public static PlayerStats FindStatsByUserId(int userId)
    {
        if (userId <= 0)
            return null;
        foreach (PlayerStats ps in BotNavSync.GetCachedLivePlayerStats())
        {
            if (ps == null || ps.IsClientBot)
                continue;
            if (ResolveUserIdFromStats(ps) == userId)
                return ps;
        }

        return null;
    }

    /// <summary>
    /// Reads the owner's "userId" custom property and parses its string form. A missing view,
    /// owner, property or unparsable value gives 0, which callers here treat as unknown.
    /// </summary>
    public static int ResolveUserIdFromStats(PlayerStats ps)
    {
        if (ps?.PlayerPhotonView?.owner?.CustomProperties == null)
            return 0;
        if (ps.PlayerPhotonView.owner.CustomProperties.ContainsKey("userId") &&
            int.TryParse(ps.PlayerPhotonView.owner.CustomProperties["userId"].ToString(), out int uid))
            return uid;
        return 0;
    }

    /// <summary>
    /// Checks the player's own object first, then its children, including inactive ones.
    /// </summary>
    private static PlayerMovementController GetMovement(PlayerStats ps)
    {
        if (ps == null)
            return null;
        return ps.GetComponent<PlayerMovementController>() ??
               ps.GetComponentInChildren<PlayerMovementController>(true);
    }

    /// <summary>
    /// The sprite is encoded by DevModMenu with a size argument of 128 and sent as base64. An empty
    /// encoding result stops the upload.
    /// </summary>
    public static void UploadKillfeedIconToServer(Sprite sprite)
    {
        if (!DevModAccess.Gate("killfeed_icon"))
            return;
        if (sprite == null)
            return;
        string base64 = DevModMenu.EncodeKillfeedSpriteToBase64Public(sprite, 128);
        if (string.IsNullOrEmpty(base64))
            return;
        SendDevPayload("killfeed_icon", new JObject { ["iconBase64"] = base64 });
    }
}
