/*
 * Holds the client-side state of the Mad Santa event as pushed by the server and turns it into
 * player roles and loadouts. ApplyServerState validates each message, stores the phase, Santa id,
 * timer and positions tagged with the room name, and passes the message to the game logic. On any
 * change it re-applies roles to every PlayerStats in the scene; for the local player this also
 * rebuilds the inventory and team. Death and pickup reports leave through SendRoleMessage.
 */
using System;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using Newtonsoft.Json.Linq;
using ExitGames.Client.Photon;
using UnityEngine;

/// <summary>
/// New Year 2027 Mad Santa event mode.
/// </summary>
public static class New2027MadSantaMode
{
    /// <summary>Latest server-selected Santa from New2027LobbyDirector.</summary>
    private static int _santaUserId;
    private static float _phaseEndsAt;
    /// <summary>
    /// HasServerRoleState compares this with the current room, so state stored in a previous room
    /// is ignored.
    /// </summary>
    private static string _stateRoomName;

    public static string Phase { get; private set; }
    public static int PlayerCount { get; private set; }
    public static bool HasServerRoleState =>
        IsActive && _stateRoomName == MultiplayerNetwork.room?.Name && !string.IsNullOrEmpty(Phase);
    public static bool IsWarmup => HasServerRoleState && (Phase == "waiting" || Phase == "warmup");
    public static bool IsPlaying => HasServerRoleState && Phase == "playing";
    public static bool IsAwaitingCubePickup => HasServerRoleState && Phase == "pickup";
    public static bool IsFriendlyFireEnabled => HasServerRoleState && (Phase == "warmup" || Phase == "playing" || Phase == "pickup");
    /// <summary>
    /// Unscaled time keeps the countdown independent of time scale. In the waiting phase the end
    /// time is 0, so the result is 0.
    /// </summary>
    public static int SecondsRemaining =>
        IsWarmup ? Mathf.Max(0, Mathf.CeilToInt(_phaseEndsAt - Time.unscaledTime)) : 0;
    public static Vector3 DropPosition { get; private set; }
    private static int ClaimantUserId { set; get; }
    public static Vector3 ClaimSpawnPosition { get; private set; }

    public static bool IsLocalSanta
    {
        get
        {
            int localId = SessionManager.ResolveUserId();
            // Requiring both ids to be positive keeps two unresolved ids of 0 from matching.
            return HasServerRoleState && _santaUserId > 0 && localId > 0 && localId == _santaUserId;
        }
    }

    public static bool IsActive
    {
        get
        {
            Hashtable props = MultiplayerNetwork.room?.CustomProperties;
            // The mode is on only while the room property gm equals new2027, compared without
            // case.
            return props != null && props.ContainsKey("gm") &&
                   string.Equals(props["gm"]?.ToString(), "new2027", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Applies the authoritative role state sent by New2027LobbyDirector.</summary>
    public static void ApplyServerState(JObject data)
    {
        // An invalid message is rejected whole, and earlier state is kept.
        if (data == null || !int.TryParse(data["santaUserId"]?.ToString(), out int santaUserId))
        {
            Debug.LogError("[New2027] Server sent invalid Mad Santa state.");
            return;
        }
        string phase = data["phase"]?.ToString();
        // Without a phase, a positive Santa id implies playing; otherwise the phase is waiting.
        if (string.IsNullOrEmpty(phase))
            phase = santaUserId > 0 ? "playing" : "waiting";
        if (phase != "waiting" && phase != "warmup" && phase != "playing" && phase != "pickup")
        {
            Debug.LogError($"[New2027] Server sent unknown phase '{phase}'.");
            return;
        }
        if (phase == "playing" && santaUserId <= 0)
        {
            Debug.LogError("[New2027] Server sent a playing state without a Santa.");
            return;
        }
        // Both flags compare against the stored state, so they must be computed before it is
        // overwritten. A switch from warmup to playing within the same room marks the live match
        // start.
        bool liveMatchStarted = _stateRoomName == MultiplayerNetwork.room?.Name
            && Phase == "warmup"
            && phase == "playing";
        bool changed = _stateRoomName != MultiplayerNetwork.room?.Name || _santaUserId != santaUserId || !string.Equals(Phase, phase, StringComparison.Ordinal);
        _santaUserId = santaUserId;
        Phase = phase;
        _stateRoomName = MultiplayerNetwork.room?.Name;
        PlayerCount = data["playerCount"] != null ? (int)data["playerCount"] : PlayerCount;
        // Negative secondsLeft is clamped to 0; for example, 15 at unscaled time 100 ends warmup
        // at 115.
        _phaseEndsAt = phase == "warmup"
            ? Time.unscaledTime + Mathf.Max(0, data["secondsLeft"] != null ? (int)data["secondsLeft"] : 0)
            : 0f;
        DropPosition = ParsePosition(data["dropPosition"], Vector3.zero);
        ClaimantUserId = int.TryParse(data["claimantUserId"]?.ToString(), out int claimantUserId) ? claimantUserId : 0;
        ClaimSpawnPosition = ParsePosition(data["spawnPosition"], Vector3.zero);
        // The scoreboard is reset before the game logic receives the state, and OnMatchStarted
        // runs after it has.
        if (liveMatchStarted)
            InGameUI.instance?.ResetNew2027MatchScoreboard();
        New2027MadSantaGameLogic.ApplyServerState(data);
        if (liveMatchStarted)
            New2027MadSantaGameLogic.OnMatchStarted();

        // Roles are re-applied only when room, Santa or phase changed, so repeated identical
        // states skip the scene search.
        if (changed)
        {
            foreach (PlayerStats stats in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                ApplyCurrentRole(stats);
        }
    }

    private static Vector3 ParsePosition(JToken token, Vector3 fallback)
    {
        // A token that is not an object returns the fallback, and each missing axis falls back
        // separately: {"x":3} with a zero fallback gives (3, 0, 0).
        JObject obj = token as JObject;
        if (obj == null)
            return fallback;
        return new Vector3(
            obj["x"] != null ? (float)obj["x"] : fallback.x,
            obj["y"] != null ? (float)obj["y"] : fallback.y,
            obj["z"] != null ? (float)obj["z"] : fallback.z);
    }

    public static void ReportLocalSantaDeath(Vector3 position)
    {
        SendRoleMessage(new JObject
        {
            ["type"] = "gn_new2027_santa_death",
            ["px"] = position.x,
            ["py"] = position.y,
            ["pz"] = position.z
        });
    }

    public static void RequestCubePickup(Vector3 playerPosition)
    {
        SendRoleMessage(new JObject
        {
            ["type"] = "gn_new2027_cube_pickup",
            ["px"] = playerPosition.x,
            ["py"] = playerPosition.y,
            ["pz"] = playerPosition.z
        });
    }

    private static void SendRoleMessage(JObject message)
    {
        // Messages are dropped when the mode is off or there is no room. The game-server channel
        // is tried first, and the room message is used when no GameManager exists or it reports
        // failure.
        if (!IsActive || !MultiplayerNetwork.inRoom)
            return;
        if (GameManager.instance == null || !GameManager.instance.SendGameServerPayload(message))
            MultiplayerNetwork.SendServerMessage(message);
    }

    public static void ApplyCurrentRole(PlayerStats stats)
    {
        if (stats == null)
            return;

        // Without valid state nobody may stay Santa.
        if (!HasServerRoleState)
        {
            if (stats.IsNew2027Santa)
                stats.SetNew2027SantaRole(false, false);
            return;
        }

        MultiplayerPlayer owner = stats.PlayerPhotonView != null ? stats.PlayerPhotonView.owner : null;
        int userId = 0;
        // Remote players are identified by their userId property. The local player uses the
        // session id instead, and a player with no positive id is left unchanged.
        if (owner != null && owner.CustomProperties != null && owner.CustomProperties.ContainsKey("userId"))
            int.TryParse(owner.CustomProperties["userId"]?.ToString(), out userId);
        if (stats.PlayerPhotonView != null && stats.PlayerPhotonView.isMine)
            userId = SessionManager.ResolveUserId();
        if (userId <= 0)
            return;

        // Only the playing phase has a Santa. forceEquip is true only when the role flips.
        bool isSanta = Phase == "playing" && _santaUserId > 0 && userId == _santaUserId;
        bool forceEquip = stats.IsNew2027Santa != isSanta;
        stats.SetNew2027SantaRole(isSanta, forceEquip);
        if (stats.PlayerPhotonView != null && stats.PlayerPhotonView.isMine)
        {
            ApplyLocalLoadout(stats, isSanta, forceEquip);
            New2027MadSantaGameLogic.ApplyLocalRoleTeam();
        }
    }

    private static void ApplyLocalLoadout(PlayerStats stats, bool isSanta, bool forceEquip)
    {
        PlayerWeaponManager manager = stats.PlayerWeaponManager;
        GameManager gm = GameManager.instance;
        if (manager == null || gm?.AllGameWeapons == null)
            return;

        // Santa carries weapons 0 and 23 and draws 0; others carry 23 and 14 and draw 23.
        int[] expected = isSanta ? new[] { 0, 23 } : new[] { 23, 14 };
        int preferred = isSanta ? 0 : 23;
        HashSet<int> expectedSet = new HashSet<int>(expected);

        // Iterates over a copy because RemoveWeapon changes the inventory.
        foreach (GameObject child in new List<GameObject>(manager.PlayerInventory))
        {
            PlayerWeapon weapon = child != null ? child.GetComponent<PlayerWeapon>() : null;
            if (weapon != null && !expectedSet.Contains(weapon.WeaponID))
                manager.RemoveWeapon(weapon.WeaponID);
        }

        foreach (int weaponId in expected)
        {
            // A bad id or prefab stops the method after removals have run, skipping the equip and
            // stat steps below.
            if (weaponId < 0
                || weaponId >= gm.AllGameWeapons.Length
                || gm.AllGameWeapons[weaponId]?.FirstPersonPrefab == null)
            {
                Debug.LogError($"[New2027] Cannot equip role loadout: weapon {weaponId} is missing.");
                return;
            }

            PlayerWeapon prefab = gm.AllGameWeapons[weaponId].FirstPersonPrefab
                .GetComponent<PlayerWeapon>();
            if (prefab == null)
            {
                Debug.LogError($"[New2027] Weapon {weaponId} prefab has no PlayerWeapon component.");
                return;
            }
            if (!manager.HasWeapon(weaponId))
            {
                bool isGrenade = GrenadeUtil.IsGrenadeWeapon(gm.AllGameWeapons[weaponId]);
                // Grenades get one loaded and no spares. Santa's weapon 0 gets a full clip without
                // spares, and other weapons also get the prefab's spare clips.
                int loadedAmmo = isGrenade ? 1 : prefab.ClipSize;
                int extraClips = isGrenade || (isSanta && weaponId == 0) ? 0 : prefab.Clips;
                manager.GiveWeaponWithState(
                    weaponId,
                    loadedAmmo,
                    extraClips,
                    -1);
                if (!manager.HasWeapon(weaponId))
                {
                    Debug.LogError($"[New2027] Role loadout did not grant weapon {weaponId}.");
                    return;
                }
            }
        }

        PlayerWeapon current = manager.CurrentWeapon
            ? manager.CurrentWeapon.GetComponent<PlayerWeapon>()
            : null;
        bool hasExpectedWeapon = current != null && expectedSet.Contains(current.WeaponID);
        // Switches weapons on a role change or when the held weapon is outside the role's set.
        if (forceEquip || !hasExpectedWeapon)
            manager.EquipWeaponByID(preferred);

        foreach (GameObject child in manager.PlayerInventory)
        {
            PlayerWeapon weapon = child != null ? child.GetComponent<PlayerWeapon>() : null;
            if (weapon != null)
                weapon.SetNew2027MadSantaStats(isSanta && weapon.WeaponID == 0);
        }
    }
}
