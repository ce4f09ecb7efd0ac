using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;

namespace TallaFen.TS.Player
{
    /// <summary>
    /// A player's (or bot's) vitals: health, armour, team, alive state, spawn protection, damage,
    /// death and respawn, and the grenade effects (HE damage, flash, smoke clouds).
    /// </summary>
    public class PlayerStats : MonoBehaviour
    {
        public struct SmokeCloudInfo
        {
            public Vector3 position;
            public float expiresAt;
        }

        public const float SpawnProtectionSeconds = 3f;
        public const int New2027SantaHealth = 4500;
        const float HeRadius = 7f;
        const int HeMaxDamage = 98;
        const float FlashRadius = 20f;
        const float SmokeRadius = 4f;
        const float SmokeSeconds = 18f;
        const float GrenadeFuseSeconds = 1.6f;

        static readonly List<SmokeCloudInfo> _smokeClouds = new List<SmokeCloudInfo>();

        public NetworkView PlayerPhotonView;
        public PlayerMovementController PlayerMovementController;
        public PlayerThirdPersonController PlayerThirdPersonController;
        public PlayerWeaponManager PlayerWeaponManager;
        public CharacterController PlayerCharacterController;

        public int PlayerHealth = 100;
        public int MaxPlayerHealth = 100;
        public int PlayerArmor;
        public int MaxArmor = 100;
        public bool isAlive = true;
        public MultiplayerTeams.Team PlayerTeam;
        public int SpawnModelIndex = -1;
        public bool IsClientBot;
        public bool IsServerControlledBot;
        public int Hits;

        float _spawnProtectedUntil;
        bool _protectionShown;
        int _vitalsSequence;
        bool _awaitingServerLife;
        Coroutine _respawnRoutine;

        public bool IsSpawnProtected => isAlive && Time.time < _spawnProtectedUntil;
        public float SpawnProtectionRemaining => isAlive ? Mathf.Max(0f, _spawnProtectedUntil - Time.time) : 0f;
        public bool IsNew2027Santa { get; private set; }

        bool IsLocalHuman => PlayerPhotonView != null && PlayerPhotonView.isMine && !IsClientBot && !IsServerControlledBot;

        /// <summary>The client that decides this player's death: the owner, or the master for client bots.</summary>
        bool IsDeathAuthority => IsClientBot ? MultiplayerNetwork.isMasterClient : PlayerPhotonView != null && PlayerPhotonView.isMine && !IsServerControlledBot;

        void Awake()
        {
            if (PlayerPhotonView == null) PlayerPhotonView = GetComponent<NetworkView>();
            if (PlayerMovementController == null) PlayerMovementController = GetComponent<PlayerMovementController>();
            if (PlayerThirdPersonController == null) PlayerThirdPersonController = GetComponentInChildren<PlayerThirdPersonController>(true);
            if (PlayerWeaponManager == null) PlayerWeaponManager = GetComponent<PlayerWeaponManager>();
            if (PlayerCharacterController == null) PlayerCharacterController = GetComponent<CharacterController>();
        }

        void Update()
        {
            // The spawn-protection look is cleared once, on the frame it runs out.
            if (_protectionShown && !IsSpawnProtected)
                RefreshSpawnProtectionVisual();
        }

        public void BeginSpawnProtection(float seconds)
        {
            _spawnProtectedUntil = Time.time + Mathf.Max(0f, seconds);
            RefreshSpawnProtectionVisual();
        }

        public void ApplyServerSpawnProtection(float remaining) => BeginSpawnProtection(remaining);

        public void CancelSpawnProtectionForHazard()
        {
            _spawnProtectedUntil = 0f;
            RefreshSpawnProtectionVisual();
        }

        public void RefreshSpawnProtectionVisual()
        {
            _protectionShown = IsSpawnProtected;
            PlayerThirdPersonController?.SetSpawnProtectionAlpha(_protectionShown ? 0.72f : 1f);
            if (IsLocalHuman && InGameUI.instance != null)
                InGameUI.instance.SyncSpawnProtectionHudFromPlayer();
        }

        /// <summary>Full vitals for the local player's new life; tells a server-authoritative room where it is.</summary>
        public void ApplyLocalRespawnStats()
        {
            StopRespawnRoutine();
            PlayerHealth = MaxPlayerHealth = IsNew2027Santa ? New2027SantaHealth : 100;
            isAlive = true;
            if (GameManager.instance != null)
                GameManager.instance.IsAlive = true;
            BeginSpawnProtection(SpawnProtectionSeconds);
            RefreshVitalsHud();
            if (PlayerPhotonView == null)
                return;
            PlayerPhotonView.RPC("RPC_ServerPlayerLifeState", NetworkTargets.Others, true);
            if (!MultiplayerNetwork.IsServerAuthoritativeTdmRoom)
                return;
            // The room server holds the player dead until its respawn tick: the states it sends the new body until then are the last life's.
            _awaitingServerLife = true;
            MultiplayerNetwork.SendServerMessage(new JObject { ["type"] = "gn_player_respawn_position", ["viewId"] = PlayerPhotonView.viewID });
        }

        public void ResetAfterServerBotRespawn()
        {
            PlayerHealth = MaxPlayerHealth;
            isAlive = true;
            _vitalsSequence = 0;
            SetCorpseState(false);
        }

        public void AddHit() => Hits++;

        [NetworkRpc]
        public void SyncServerPlayerVitalsRpc(int health, int armor, bool dead, int killerId, int weaponId, string weaponName,
            bool headshot, bool wallbang, int damageDealtByKiller, int damageDealtToKiller, int assistId, string assistName,
            int vitalsSequence)
        {
            // Older snapshots are dropped; 0 means the server sent no sequence.
            if (vitalsSequence > 0 && vitalsSequence < _vitalsSequence || dead && _awaitingServerLife)
                return;
            _awaitingServerLife = false;
            if (vitalsSequence > 0)
                _vitalsSequence = vitalsSequence;
            bool hurt = health < PlayerHealth;
            PlayerArmor = Mathf.Max(0, armor);
            PlayerHealth = dead ? 0 : Mathf.Max(0, health);
            if (dead && isAlive)
                Die(killerId, weaponId, weaponName, false, damageDealtByKiller, damageDealtToKiller);
            // Another player's body stands again at the server's alive state (his own client brings him back at his respawn).
            else if (!dead && !isAlive)
                RPC_ServerPlayerLifeState(true);
            else if (hurt && IsLocalHuman && InGameUI.instance != null)
                InGameUI.instance.DoHitscreen(0.3f);
            RefreshVitalsHud();
        }

        [NetworkRpc]
        public void SyncServerBotDeathRpc(int attackerId, int weaponId, string weaponName, bool headshot, bool wallbang, string assistName, int assistId)
        {
            PlayerHealth = 0;
            if (isAlive)
                Die(attackerId, weaponId, weaponName, false, 0, 0);
        }

        [NetworkRpc]
        public void RPC_ServerPlayerLifeState(bool alive)
        {
            if (PlayerPhotonView != null && PlayerPhotonView.isMine)
                return;
            isAlive = alive;
            SetCorpseState(!alive);
        }

        /// <summary>
        /// Runs on every copy of the player. Armour takes half of the hit while it lasts; a hit that
        /// brings health to 0 kills. In server-authoritative rooms only death broadcasts count,
        /// since the server sends the vitals.
        /// </summary>
        [NetworkRpc]
        public void ApplyPlayerDamage(int damage, string weaponName, int attackerId, float multiplier, bool deathBroadcast,
            int weaponId, string damageType, int skinId)
        {
            if (!isAlive)
                return;
            if (deathBroadcast)
            {
                PlayerHealth = 0;
                Die(attackerId, weaponId, weaponName, false, 0, 0);
                return;
            }
            if (MultiplayerNetwork.IsServerAuthoritativeTdmRoom && !IsClientBot || IsSpawnProtected || damage <= 0)
                return;

            int total = Mathf.Max(1, Mathf.RoundToInt(damage * (multiplier > 0f ? multiplier : 1f)));
            int absorbed = damageType == "ignore_armor" ? 0 : Mathf.Min(PlayerArmor, total / 2);
            PlayerArmor -= absorbed;
            PlayerHealth = Mathf.Max(0, PlayerHealth - (total - absorbed));

            if (IsLocalHuman && InGameUI.instance != null)
            {
                InGameUI.instance.DoHitscreen(0.3f);
                GameObject attacker = FindPlayerObject(attackerId);
                if (attacker != null)
                    InGameUI.instance.ShowDamageIndicator(attacker.transform.position);
            }
            if (PlayerHealth <= 0)
                Die(attackerId, weaponId, weaponName, true, total, 0);
            RefreshVitalsHud();
        }

        [NetworkRpc]
        public void SyncPlayerTeam(MultiplayerTeams.Team team, int userId)
        {
            PlayerTeam = team;
            MultiplayerTeams.UpdateTeams();
        }

        [NetworkRpc]
        public void RespawnBotForRoundRpc(Vector3 position, Quaternion rotation, byte team)
        {
            bool hadController = PlayerCharacterController != null && PlayerCharacterController.enabled;
            if (hadController) PlayerCharacterController.enabled = false;
            transform.SetPositionAndRotation(position, rotation);
            if (hadController) PlayerCharacterController.enabled = true;
            PlayerTeam = (MultiplayerTeams.Team)team;
            PlayerHealth = MaxPlayerHealth;
            PlayerArmor = 0;
            isAlive = true;
            SetCorpseState(false);
            BeginSpawnProtection(SpawnProtectionSeconds);
        }

        /// <summary>Sent to the killer's client: the local player killed someone (Gun Game advances on it).</summary>
        [NetworkRpc]
        public void OnPlayerKilled()
        {
            EventManager.TriggerEvent("OnPlayerKilled");
        }

        /// <summary>Sent to all clients at a death on the room server: the killfeed's row.</summary>
        [NetworkRpc]
        public void RPC_ShowKillfeedEntry(string killerNick, string victimNick, int weaponId, string weaponName, int killerId, int victimId)
        {
            GameManager.ShowKillfeedFromServer(killerNick, victimNick, weaponId, killerId, victimId, false, false, null, 0, weaponName);
        }

        [NetworkRpc]
        public void DevMod_ForceKillRpc(int killerActor, int weaponId, string weaponName, int skinId) => DevModForceKill(killerActor, weaponId, weaponName, skinId);

        [NetworkRpc]
        public void DevMod_ForceFlashRpc(float peak, float duration, int adminLevel) => DevModMenuActions.HandleDevForceFlash(peak, duration, adminLevel);

        [NetworkRpc]
        public void DevMod_ForceRespawnRpc() => DevModMenuActions.ForceSpawnSelf();

        public void DevModForceKill(int killerActor, int weaponId, string weaponName, int skinId)
        {
            if (!isAlive)
                return;
            PlayerHealth = 0;
            Die(killerActor, weaponId, weaponName, true, 0, 0);
            RefreshVitalsHud();
        }

        public void DevModForceAlive()
        {
            StopRespawnRoutine();
            if (!isAlive)
            {
                isAlive = true;
                SetCorpseState(false);
            }
            PlayerHealth = Mathf.Max(PlayerHealth, 1);
        }

        public void PrepareDevModForceRespawn()
        {
            StopRespawnRoutine();
            CancelSpawnProtectionForHazard();
        }

        public void SetNew2027SantaRole(bool isSanta, bool forceEquip)
        {
            IsNew2027Santa = isSanta;
            MaxPlayerHealth = isSanta ? New2027SantaHealth : 100;
            // A new role starts at full health; otherwise health only shrinks to the new maximum.
            PlayerHealth = forceEquip && isAlive ? MaxPlayerHealth : Mathf.Min(PlayerHealth, MaxPlayerHealth);
            RefreshVitalsHud();
        }

        public void ResetNew2027MatchStats() => SetNew2027SantaRole(false, false);

        /// <summary>HurtTrigger: damage while touching it.</summary>
        public void PlayerHurtTrigger(int damage)
        {
            if (IsDeathAuthority && isAlive)
                RpcDamageSelf(PlayerPhotonView, damage, "HurtTrigger");
        }

        /// <summary>MineTrigger: a land mine kills outright.</summary>
        public void PlayerLandMine()
        {
            if (IsDeathAuthority && isAlive)
                RpcDamageSelf(PlayerPhotonView, Mathf.Max(PlayerHealth, 100) + PlayerArmor + 100, "Mine", true);
        }

        void Die(int attackerId, int weaponId, string weaponName, bool report, int damageByKiller, int damageToKiller)
        {
            isAlive = false;
            PlayerHealth = 0;
            SetCorpseState(true);
            MultiplayerPlayer killer = attackerId != 0 ? MultiplayerNetwork.FindPlayer(attackerId) : null;
            MultiplayerPlayer victim = PlayerPhotonView != null ? PlayerPhotonView.owner : null;
            string killerName = killer != null ? killer.NickName : weaponName;
            string victimName = victim != null ? victim.NickName : name;

            if (IsLocalHuman)
            {
                GameManager gm = GameManager.instance;
                if (gm != null)
                {
                    gm.IsAlive = false;
                    gm.OnPlayerKilledFull(killerName, InGameUI.GetUserIdFromPhotonPlayer(killer), "", "",
                        damageToKiller, damageByKiller, "", 0, weaponId, weaponName, -1, killer);
                }
                // The server hands the Santa role on when the local Santa dies.
                if (IsNew2027Santa && New2027MadSantaMode.IsPlaying)
                    New2027MadSantaMode.ReportLocalSantaDeath(transform.position);
                PlayerMovementController?.HideLocalFirstPersonViewForDeathCam();
                PlayerWeaponManager?.HideWeaponsOnDeath();
                if (InGameUI.instance != null)
                    InGameUI.instance.SetPlayerHudDeathMode(true);
                PlayerPhotonView.RPC("RPC_ServerPlayerLifeState", NetworkTargets.Others, false);
                if (gm != null && !gm.IsBombGameMode() && !gm.IsStalkerGameModeActive() && !gm.IsNew2027GameMode())
                    _respawnRoutine = StartCoroutine(RespawnAfterDelay(gm.RespawnDelay));
            }

            if (!IsDeathAuthority || GameManager.instance == null)
                return;
            // The room server sends no killfeed: the client that decides the death shows it to all.
            if (MultiplayerNetwork.IsServerAuthoritativeTdmRoom)
                PlayerPhotonView.RPC("RPC_ShowKillfeedEntry", NetworkTargets.All, killerName, victimName, weaponId, weaponName, attackerId, PlayerPhotonView.ownerId);
            if (!report)
                return;
            // The killer's client hears of its kill (Gun Game weapon progression).
            if (killer != null && killer.ID > 0 && killer != victim)
                PlayerPhotonView.RPC("OnPlayerKilled", killer);
            if (MultiplayerNetwork.IsServerAuthoritativeTdmRoom)
                return;
            string botUserId = IsClientBot ? BombBotSync.GetBotUserId(PlayerPhotonView.ownerId) : null;
            GameManager.instance.ReportPlayerKillToGameServer(
                killer != null ? InGameUI.GetUserIdFromPhotonPlayer(killer) : 0, weaponName,
                killerName, victimName, weaponId,
                attackerId, PlayerPhotonView.ownerId,
                killer != null ? killer.GetTeam().ToString() : null, PlayerTeam.ToString(),
                victimBotUserId: botUserId,
                killerBotUserId: attackerId < 0 ? BombBotSync.GetBotUserId(attackerId) : null,
                victimWorldPos: transform.position);
            if (IsClientBot && GameManager.instance.IsBombGameMode())
            {
                BombBotBrain.OnBotDied(GetComponent<ClientBotController>());
                GameManager.instance.ReportBotDeadToGameServer(botUserId, victimName);
            }
        }

        IEnumerator RespawnAfterDelay(float delay)
        {
            yield return new WaitForSeconds(Mathf.Max(0f, delay));
            _respawnRoutine = null;
            GameManager gm = GameManager.instance;
            if (gm != null && gm.CanSpawn && !gm.MatchEnded && !isAlive)
                EventManager.TriggerEvent("OnPlayerRespawn");
        }

        void StopRespawnRoutine()
        {
            if (_respawnRoutine != null)
                StopCoroutine(_respawnRoutine);
            _respawnRoutine = null;
        }

        void SetCorpseState(bool dead)
        {
            if (PlayerThirdPersonController != null)
            {
                if (dead)
                    PlayerThirdPersonController.ShowCorpse();
                else
                    PlayerThirdPersonController.RestoreLiveBodyAfterRespawn();
            }
            int layer = LayerMask.NameToLayer(dead ? "DeadBody" : "Player");
            if (layer >= 0)
                gameObject.layer = layer;
        }

        void RefreshVitalsHud()
        {
            if (IsLocalHuman && InGameUI.instance != null)
                InGameUI.instance.UpdatePlayerVitalsUI(PlayerHealth, MaxPlayerHealth, PlayerArmor, MaxArmor);
        }

        static GameObject FindPlayerObject(int actorId)
        {
            MultiplayerPlayer p = actorId != 0 ? MultiplayerNetwork.FindPlayer(actorId) : null;
            return p != null ? p.TagObject as GameObject : null;
        }

        static PlayerStats LocalPlayerStats()
        {
            GameObject go = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            return go != null ? go.GetComponent<PlayerStats>() : null;
        }

        /// <summary>Damages the view's player on every client (hazards, mines, triggers); attacker 0 is the world.</summary>
        public static void RpcDamageSelf(NetworkView view, int damage, string label, bool ignoreArmor = false, string alertName = null)
        {
            if (view == null)
                return;
            view.RPC("ApplyPlayerDamage", NetworkTargets.All, damage, alertName ?? label ?? "World", 0, 1f, false, -1,
                ignoreArmor ? "ignore_armor" : label ?? "world", -1);
        }

        /// <summary>A server-authoritative room reports damage to a server bot: health, and death when it reaches 0.</summary>
        public static void ApplyServerBotDamage(JObject msg)
        {
            int viewId = msg?["viewId"]?.Value<int>() ?? 0;
            if (viewId == 0 || !MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject go) || go == null)
                return;
            PlayerStats stats = go.GetComponentInChildren<PlayerStats>(true);
            if (stats == null || !stats.isAlive)
                return;
            stats.PlayerHealth = msg["health"] != null
                ? Mathf.Max(0, msg["health"].Value<int>())
                : Mathf.Max(0, stats.PlayerHealth - (msg["damage"]?.Value<int>() ?? 0));
            if (stats.PlayerHealth <= 0)
                stats.Die(msg["attackerId"]?.Value<int>() ?? 0, msg["weaponId"]?.Value<int>() ?? -1, msg["weaponName"]?.ToString(), false, 0, 0);
        }

        // ---------------------------------------------------------------- grenades

        /// <summary>Creates the flying world grenade of a weapon; the authority simulates it, other copies follow the network.</summary>
        public static ThrownGrenade SpawnWorldGrenade(int weaponId, GrenadeKind kind, Vector3 position, Vector3 force, int throwerPhotonId,
            bool authority, int syncId, int skinTemplateId)
        {
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            Weapon def = weapons != null && weaponId >= 0 && weaponId < weapons.Length ? weapons[weaponId] : null;
            GameObject prefab = def != null ? def.GrenadeWorldPrefab ?? def.ThirdPersonPrefab : null;
            GameObject go = prefab != null ? Instantiate(prefab, position, Quaternion.identity) : new GameObject("Grenade");
            go.transform.position = position;
            go.SetActive(true);
            GrenadeWorldBehaviour world = go.GetComponent<GrenadeWorldBehaviour>();
            world?.EnableThrownWorldCollisions();
            ThrownGrenade grenade = go.GetComponent<ThrownGrenade>();
            if (grenade == null)
                grenade = go.AddComponent<ThrownGrenade>();
            grenade.Init(kind, throwerPhotonId, authority, syncId, weaponId,
                world != null && kind != GrenadeKind.Smoke ? world.FuseSeconds : kind == GrenadeKind.Smoke ? 2f : GrenadeFuseSeconds);
            grenade.ApplyThrownWorldScale(world != null ? world.ThrownWorldScale : 1f);
            grenade.ApplySkinTemplateId(skinTemplateId);
            ThrownGrenadeRegistry.Register(grenade);
            GrenadeTrajectory trajectory = go.GetComponent<GrenadeTrajectory>();
            if (trajectory == null)
                trajectory = go.AddComponent<GrenadeTrajectory>();
            trajectory.Configure(grenade.Kind);
            PlayerThirdPersonController.IgnoreGrenadeCollisions(go);
            GrenadeThrowPhysics.ApplyToRigidbody(go.GetComponent<Rigidbody>(), force);
            // HE and flash go off after their fuse on the authority; smoke times itself on the floor.
            if (authority && grenade.Kind != GrenadeKind.Smoke && !MultiplayerNetwork.IsServerAuthoritativeTdmRoom)
                grenade.StartCoroutine(DetonateAfterFuse(grenade));
            return grenade;
        }

        static IEnumerator DetonateAfterFuse(ThrownGrenade grenade)
        {
            yield return new WaitForSeconds(Mathf.Max(0.05f, grenade.EstimatedDetonationAt - Time.time));
            if (grenade != null && !grenade.HasDetonated)
                DetonateThrownGrenade(grenade.gameObject, grenade.ThrowerPhotonId, grenade.Kind);
        }

        /// <summary>
        /// The thrower's client detonates its grenade: tells the others, plays the effects here,
        /// deals the HE damage and removes the grenade.
        /// </summary>
        public static void DetonateThrownGrenade(GameObject grenade, int throwerPhotonId, GrenadeKind kind)
        {
            if (grenade == null)
                return;
            Vector3 pos = grenade.transform.position;
            ThrownGrenade tg = grenade.GetComponent<ThrownGrenade>();
            int weaponId = tg != null ? tg.SourceWeaponId : -1;
            GrenadeDetonationNet.BroadcastDetonation(pos, kind, throwerPhotonId, weaponId, tg != null ? tg.SyncId : 0,
                kind == GrenadeKind.Flash && New2027MadSantaMode.IsPlaying);
            PlayGrenadeDetonationEffects(pos, kind, weaponId, throwerPhotonId);
            if (kind == GrenadeKind.HE)
                ApplyHeDamage(pos, throwerPhotonId, weaponId);
            CleanupGrenadeAfterDetonationPublic(grenade, grenade.GetComponent<GrenadeTrajectory>());
        }

        static void ApplyHeDamage(Vector3 pos, int throwerPhotonId, int weaponId)
        {
            GameObject thrower = FindPlayerObject(throwerPhotonId);
            PlayerStats throwerStats = thrower != null ? thrower.GetComponent<PlayerStats>() : null;
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            string weaponName = weapons != null && weaponId >= 0 && weaponId < weapons.Length && weapons[weaponId] != null ? weapons[weaponId].WeaponName : "HE";
            foreach (PlayerStats ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            {
                if (ps == null || !ps.isAlive || ps.PlayerPhotonView == null)
                    continue;
                // Teammates are spared; the thrower is not.
                if (throwerStats != null && ps != throwerStats && ps.PlayerTeam != MultiplayerTeams.Team.none && ps.PlayerTeam == throwerStats.PlayerTeam)
                    continue;
                Vector3 body = ps.transform.position + Vector3.up;
                float d = Vector3.Distance(pos, body);
                if (d >= HeRadius || IsLineBlocked(pos, body))
                    continue;
                int damage = Mathf.RoundToInt(HeMaxDamage * (1f - d / HeRadius));
                if (damage > 0)
                    ps.PlayerPhotonView.RPC("ApplyPlayerDamage", NetworkTargets.All, damage, weaponName, throwerPhotonId, 1f, false, weaponId, "grenade", -1);
            }
        }

        /// <summary>True when level geometry (anything but a player) lies between the two points.</summary>
        static bool IsLineBlocked(Vector3 from, Vector3 to)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && hit.collider.GetComponentInParent<PlayerStats>() == null && hit.collider.GetComponentInParent<ThrownGrenade>() == null)
                    return true;
            }
            return false;
        }

        public static void CleanupGrenadeAfterDetonationPublic(GameObject grenade, GrenadeTrajectory trajectory)
        {
            if (trajectory != null)
                trajectory.StopTrailNow();
            ThrownGrenade tg = grenade != null ? grenade.GetComponent<ThrownGrenade>() : null;
            if (tg != null)
                ThrownGrenadeRegistry.Unregister(tg.SyncId);
            if (grenade != null)
                Destroy(grenade);
        }

        /// <summary>What every client sees and feels of a blast: VFX and sound, the flash on the local player, the smoke cloud.</summary>
        public static void PlayGrenadeDetonationEffects(Vector3 position, GrenadeKind kind, int weaponId, int throwerPhotonId)
        {
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            GameObject prefab = weapons != null && weaponId >= 0 && weaponId < weapons.Length && weapons[weaponId] != null ? weapons[weaponId].GrenadeWorldPrefab : null;
            GrenadeWorldBehaviour world = prefab != null ? prefab.GetComponent<GrenadeWorldBehaviour>() : null;
            if (world != null && world.DetonationVfxPrefab != null)
            {
                GameObject fx = Instantiate(world.DetonationVfxPrefab, position, Quaternion.identity);
                fx.AddComponent<GrenadeVfxLifetime>().Begin(kind == GrenadeKind.Smoke ? world.SmokeVfxSeconds : 8f);
            }
            if (world != null && world.DetonationSound != null)
                PlayerWeapon.PlayDisposableWorldOneShot(world.DetonationSound, world.DetonationSoundVolume, position, 2f, 60f);

            if (kind == GrenadeKind.Smoke)
            {
                _smokeClouds.Add(new SmokeCloudInfo { position = position, expiresAt = Time.time + (world != null ? world.SmokeVfxSeconds : SmokeSeconds) });
            }
            else if (kind == GrenadeKind.Flash)
            {
                PlayerStats local = LocalPlayerStats();
                Transform eye = local != null && local.PlayerMovementController != null ? local.PlayerMovementController.PlayerCamera : null;
                if (local == null || !local.isAlive || eye == null || InGameUI.instance == null)
                    return;
                float d = Vector3.Distance(position, eye.position);
                if (d >= FlashRadius || IsLineBlocked(position, eye.position))
                    return;
                // Looking at the blast blinds fully; looking away only partly and for less time.
                float facing = Vector3.Dot(eye.forward, (position - eye.position).normalized) > 0.3f ? 1f : 0.45f;
                float closeness = 1f - d / FlashRadius;
                InGameUI.instance.ShowFlashBlindEffect(Mathf.Lerp(0.6f, 1f, closeness) * facing, Mathf.Lerp(1f, 4.5f, closeness) * facing, 0);
            }
        }

        /// <summary>The server (or the thrower in relayed rooms) announces a flying grenade.</summary>
        public static void HandleServerGrenadeSpawn(JObject msg)
        {
            if (msg == null)
                return;
            int id = msg["id"]?.Value<int>() ?? 0;
            int clientId = msg["clientId"]?.Value<int>() ?? 0;
            int thrower = msg["throwerPhotonId"]?.Value<int>() ?? 0;
            Vector3 pos = new Vector3(msg["px"]?.Value<float>() ?? 0f, msg["py"]?.Value<float>() ?? 0f, msg["pz"]?.Value<float>() ?? 0f);
            Vector3 vel = new Vector3(msg["vx"]?.Value<float>() ?? 0f, msg["vy"]?.Value<float>() ?? 0f, msg["vz"]?.Value<float>() ?? 0f);
            if (id == 0 || ThrownGrenadeRegistry.TryGet(id, out ThrownGrenade known) && known != null)
                return;
            // The thrower's own prediction is handed to the server's simulation.
            if (clientId != 0 && MultiplayerNetwork.player != null && thrower == MultiplayerNetwork.player.ID
                && ThrownGrenadeRegistry.TryGet(clientId, out ThrownGrenade own) && own != null)
            {
                own.ApplyServerIdentity(id, pos, vel);
                return;
            }
            ThrownGrenade g = SpawnWorldGrenade(msg["weaponId"]?.Value<int>() ?? -1, (GrenadeKind)(msg["kind"]?.Value<int>() ?? 0), pos,
                Vector3.zero, thrower, false, id, msg["skinTemplateId"]?.Value<int>() ?? -1);
            g.ApplyNetworkState(pos, vel);
        }

        public static void HandleActiveGrenadesSnapshot(JArray grenades)
        {
            foreach (JToken entry in grenades)
                HandleServerGrenadeSpawn(entry as JObject);
        }

        /// <summary>Drops the smoke clouds and the flash of the last round.</summary>
        public static void ClearRoundGrenadeEffects()
        {
            _smokeClouds.Clear();
            if (InGameUI.instance != null)
                InGameUI.instance.ShowFlashBlindEffect(0f, 0f, 0);
        }

        public static IEnumerable<SmokeCloudInfo> GetActiveSmokeClouds()
        {
            _smokeClouds.RemoveAll(s => s.expiresAt <= Time.time);
            return _smokeClouds;
        }

        /// <summary>True when a live smoke cloud lies across the segment (bots cannot see through it).</summary>
        public static bool IsSmokeBlockingSegment(Vector3 from, Vector3 to)
        {
            Vector3 seg = to - from;
            float len2 = seg.sqrMagnitude;
            foreach (SmokeCloudInfo smoke in GetActiveSmokeClouds())
            {
                float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(smoke.position - from, seg) / len2) : 0f;
                if ((from + seg * t - smoke.position).sqrMagnitude < SmokeRadius * SmokeRadius)
                    return true;
            }
            return false;
        }
    }
}
