/*
 * Controls access to developer features through an admin level read from PlayerStatusManager,
 * where 0 means no access. A table maps each feature key to a minimum level, and keys not in the
 * table need level 5. The level is polled on a throttle, and it is published to Photon custom
 * properties so that other clients can read it. Demotions clear active effects. Helpers compare
 * two admins' levels to decide kills, god-mode bypass and bans.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;

public static class DevModAccess
{
    private static float _nextForcePollAt;

    /// <summary>
    /// Levels run from 1 to 5. For example, "esp" needs 3, so a level-2 admin is refused while a
    /// level-3 admin is allowed.
    /// </summary>
    static readonly Dictionary<string, int> MinLevel = new Dictionary<string, int>
    {
        ["menu"] = 1,
        ["player_mod_state"] = 1,
        ["admin_tools"] = 2,
        ["god"] = 5,
        ["heal"] = 1,
        ["speed"] = 4,
        ["jump"] = 4,
        ["grav"] = 4,
        ["spawn"] = 1,
        ["ammo"] = 4,
        ["mags"] = 4,
        ["nade"] = 4,
        ["recoil"] = 4,
        ["rapid"] = 4,
        ["bhop"] = 4,
        ["thirdperson"] = 2,
        ["antiflash"] = 2,
        ["esp"] = 3,
        ["wh"] = 3,
        ["drop"] = 5,
        ["drop_list"] = 5,
        ["skin_grant"] = 5,
        ["get_skin_inventory"] = 5,
        ["remove_skin"] = 5,
        ["drop_skin"] = 5,
        ["gold"] = 5,
        ["ff"] = 5,
        ["teleport"] = 5,
        ["room_chat"] = 5,
        ["kill"] = 5,
        ["flash"] = 5,
        ["kick"] = 5,
        ["ban"] = 5,
        ["ban_user"] = 5,
        ["unban_user"] = 5,
        ["temp_ban_user"] = 5,
        ["fast_plant"] = 5,
        ["fast_defuse"] = 5,
        ["bomb_admin"] = 5,
        ["killfeed_icon"] = 4,
        ["fly"] = 5,
        ["sg_mod"] = 5,
        ["sg_laser"] = 5,
        ["sg_set_phase"] = 5,
        ["bm_mod"] = 5,
        ["bm_force_round"] = 5,
        ["bm_end_match"] = 5,
        ["aim"] = 5,
        ["antiaim"] = 5,
        ["spin_aa"] = 5,
        ["invis"] = 5,
        ["wallshot"] = 5,
        ["oneshot"] = 5,
        ["superdmg"] = 5,
        ["range"] = 5,
        ["reload"] = 5,
        ["penetration"] = 5,

        ["goto"] = 5,
        ["bring"] = 5,
        ["swap"] = 5,

        ["nick_appearance"] = 3,
        ["visual_id"] = 2,
        ["nick_rgb"] = 3,
        ["id_rgb"] = 3,
    };

    /// <summary>
    /// This is the silent form of Gate. An unverified player fails before the table is checked.
    /// </summary>
    public static bool HasFeature(string feature)
    {
        if (!IsVerified)
            return false;
        int need = MinLevel.TryGetValue(feature, out int v) ? v : 5;
        return AdminLevel >= need;
    }

    /// <summary>
    /// Reads 0 whenever no PlayerStatusManager instance exists, which also makes IsVerified false.
    /// </summary>
    public static int AdminLevel
    {
        get
        {
            var psm = PlayerStatusManager.Instance;
            return psm != null ? psm.DevAdminLevel : 0;
        }
    }

    public static bool IsVerified => AdminLevel >= 1;

    /// <summary>
    /// Must be called repeatedly. It asks for a status check at most once every 3 seconds of
    /// unscaled time, so polling goes on even when timeScale is 0. The first call fires at once
    /// because _nextForcePollAt starts at 0.
    /// </summary>
    public static void TickPoll()
    {
        var psm = PlayerStatusManager.Instance;
        if (psm == null) return;
        if (Time.unscaledTime >= _nextForcePollAt)
        {
            _nextForcePollAt = Time.unscaledTime + 3f;
            psm.RequestDevStatusCheck();
        }
    }

    public static void OnAccessRevoked()
    {
        DevModMenu.ClearRuntimeEffects(closeMenu: true);
        GameManager.instance?.ClearLocalAdminSkinVisual();
        SyncLocalAdminLevelToPhoton();
    }

    /// <summary>
    /// Acts only on a drop in level. For example, 3 to 0 revokes everything and closes the menu,
    /// while 5 to 2 clears effects but leaves the menu open, then republishes the level.
    /// </summary>
    public static void OnAdminLevelDemoted(int prevLevel, int newLevel)
    {
        if (newLevel >= prevLevel)
            return;
        if (newLevel < 1)
        {
            OnAccessRevoked();
            GameManager.instance?.ClearLocalAdminSkinVisual();
        }
        else
        {
            DevModMenu.ClearRuntimeEffects(closeMenu: false);
            SyncLocalAdminLevelToPhoton();
        }
    }

    /// <summary>
    /// Same rule as HasFeature, but it logs why a request was blocked.
    /// </summary>
    public static bool Gate(string feature)
    {
        if (!IsVerified)
        {
            Debug.LogWarning("[DevMod] blocked: " + feature + " (no admin)");
            return false;
        }
        int need = MinLevel.TryGetValue(feature, out int v) ? v : 5;
        if (AdminLevel >= need)
            return true;
        Debug.LogWarning($"[DevMod] blocked: {feature} (need lvl {need}, have {AdminLevel})");
        return false;
    }

    /// <summary>
    /// Does nothing when offline. It writes the numeric level and a "dev" flag of "1" or "0" so
    /// that GetPlayerAdminLevel can read either one.
    /// </summary>
    public static void SyncLocalAdminLevelToPhoton()
    {
        if (!MultiplayerNetwork.connected || MultiplayerNetwork.player == null) return;
        int lvl = AdminLevel;
        MultiplayerPlayer p = MultiplayerNetwork.player;
        Hashtable t = new Hashtable
        {
            { "adminLevel", lvl },
            { "dev", lvl >= 1 ? "1" : "0" }
        };
        p.SetCustomProperties(t);
    }

    /// <summary>
    /// Prefers "adminLevel" and clamps it to 0 to 5. If that key is missing or unparsable, it falls
    /// back to "dev": "true" gives 5 and a number such as "1" gives 1. Anything else gives 0.
    /// </summary>
    public static int GetPlayerAdminLevel(MultiplayerPlayer player)
    {
        if (player?.CustomProperties == null) return 0;
        if (player.CustomProperties.ContainsKey("adminLevel"))
        {
            // The cast throws when the boxed value is not an int, for example a string "3", so the
            // catch parses its text instead.
            try { return Mathf.Clamp((int)player.CustomProperties["adminLevel"], 0, 5); }
            catch
            {
                if (int.TryParse(player.CustomProperties["adminLevel"]?.ToString(), out int lvl))
                    return Mathf.Clamp(lvl, 0, 5);
            }
        }
        if (player.CustomProperties.ContainsKey("dev"))
        {
            object v = player.CustomProperties["dev"];
            if (v == null) return 0;
            string s = v.ToString();
            if (s.Equals("true", System.StringComparison.OrdinalIgnoreCase)) return 5;
            if (int.TryParse(s, out int n)) return Mathf.Clamp(n, 0, 5);
        }
        return 0;
    }

    /// <summary>
    /// Both must be admins, and the attacker must rank strictly higher. So 5 against 5 fails, and a
    /// non-admin victim also fails here.
    /// </summary>
    public static bool CanSeniorAdminKillJunior(int attackerLevel, int victimLevel)
    {
        return attackerLevel >= 1 && victimLevel >= 1 && attackerLevel > victimLevel;
    }

    public static bool CanBypassGodModeFrom(MultiplayerPlayer attacker)
    {
        if (attacker == null) return false;
        return CanSeniorAdminKillJunior(GetPlayerAdminLevel(attacker), AdminLevel);
    }

    public static bool CanForceKillTarget(int targetLevel)
    {
        // Non-admin targets are always allowed. An admin target needs a strictly higher local
        // level.
        if (targetLevel <= 0) return true;
        return CanSeniorAdminKillJunior(AdminLevel, targetLevel);
    }

    public static bool CanBanTarget(MultiplayerPlayer target)
    {
        if (!HasFeature("ban")) return false;
        int tLvl = GetPlayerAdminLevel(target);
        // For example, a local admin at level 5 cannot ban a level-5 target but can ban a level-0
        // player.
        if (tLvl >= 1 && AdminLevel <= tLvl) return false;
        return true;
    }
}
