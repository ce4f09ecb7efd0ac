/*
 * Scans the loaded scene for team spawn and buy zone components and answers queries about them:
 * whether the map has zones, where a team member should spawn, and whether a world point or the
 * local player is inside a team's zone. All zone lists and flags are static and shared. Every
 * method that reads the lists reaches EnsureFresh first, directly or through a helper, and that
 * call re-scans when nothing was probed yet or more than five unscaled seconds have passed. A zone
 * is picked by filtering on a lowercased team key and wrapping the slot over the matches; the zone
 * itself then supplies a point, rotation or clamp. Spawn lookups chain from checked results to
 * looser fallbacks.
 */
using System;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

/// <summary>
/// Глобальный реестр зон спавна/закупки на активной карте (team + spawn/buy).
/// Не зависит от UI мини-карты и не содержит hardcoded извлечения с карты.
/// </summary>
public class BmMapZoneRegistry : MonoBehaviour
{
    public static BmMapZoneRegistry Instance { get; private set; }

    /// <summary>
    /// Leaf zones found by the last Refresh. Entries can become null once their objects are
    /// destroyed, which is why every loop checks for null.
    /// </summary>
    static List<BmTeamSpawnZone> _spawnZones = new List<BmTeamSpawnZone>();
    static List<BmBuyZone> _buyZones = new List<BmBuyZone>();
    static float _lastRefresh;
    /// <summary>
    /// False until the first Refresh and again after Invalidate; EnsureFresh re-scans while it is
    /// false.
    /// </summary>
    static bool _zonesProbed;
    /// <summary>
    /// Team keys already warned about in TryGetTeamSpawn. The set is cleared on every Refresh, so a
    /// missing-team warning can reappear after each re-scan.
    /// </summary>
    static readonly HashSet<string> _warnedMissingTeam = new HashSet<string>();
    /// <summary>
    /// Reused buffers for PickSpawnZone and PickBuyZone so that picking allocates nothing; their
    /// contents are only valid until the next pick.
    /// </summary>
    static readonly List<BmTeamSpawnZone> _pickSpawnScratch = new List<BmTeamSpawnZone>();
    static readonly List<BmBuyZone> _pickBuyScratch = new List<BmBuyZone>();
    static bool _mapHasAnySpawnZones;
    /// <summary>
    /// Unlike the team warnings, this flag is reset only by Invalidate, so the nested-zone warning
    /// prints once until Invalidate is called.
    /// </summary>
    static bool _warnedParentOnlyZones;

    public static bool MapHasSpawnZones()
    {
        EnsureFresh();
        return _mapHasAnySpawnZones;
    }

    public static bool MapHasBuyZones()
    {
        EnsureFresh();
        return _buyZones.Count > 0;
    }

    /// <summary>
    /// Clears all zone state and the probe flag, so the next query re-scans the scene and the
    /// nested-zone warning can print again.
    /// </summary>
    public static void Invalidate()
    {
        _zonesProbed = false;
        _mapHasAnySpawnZones = false;
        _warnedParentOnlyZones = false;
        _warnedMissingTeam.Clear();
        _spawnZones.Clear();
        _buyZones.Clear();
        _lastRefresh = 0f;
    }

    void Awake()
    {
        // A duplicate destroys only its own component, not its GameObject, and the first registry
        // stays as Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
        // Filling the lists here means the first query needs no re-scan within the next five
        // seconds.
        Refresh();
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public static void Refresh()
    {
        _spawnZones.Clear();
        _buyZones.Clear();
        _warnedMissingTeam.Clear();

        // Inactive objects are included, so zones on disabled objects still count as map zones.
        var spawnFound = UnityEngine.Object.FindObjectsByType<BmTeamSpawnZone>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        var buyFound = UnityEngine.Object.FindObjectsByType<BmBuyZone>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        if (spawnFound != null)
        {
            for (var i = 0; i < spawnFound.Length; i++)
            {
                // Only leaf zones are kept. A zone with another zone of the same type anywhere
                // below it is skipped, so nested setups use the deepest zones.
                if (ShouldIncludeSpawnZone(spawnFound[i]))
                {
                    _spawnZones.Add(spawnFound[i]);
                }
            }

            // If the leaf filter kept nothing, every non-null found zone is taken instead and a
            // one-time warning is logged.
            if (_spawnZones.Count == 0)
            {
                for (var i = 0; i < spawnFound.Length; i++)
                {
                    if (spawnFound[i] != null)
                    {
                        _spawnZones.Add(spawnFound[i]);
                    }
                }

                if (_spawnZones.Count > 0 && !_warnedParentOnlyZones)
                {
                    _warnedParentOnlyZones = true;
                    Debug.LogWarning("[BmMapZoneRegistry] Вложенные BmTeamSpawnZone — используем только самые глубокие зоны.");
                }
            }
        }

        if (buyFound != null)
        {
            for (var i = 0; i < buyFound.Length; i++)
            {
                if (ShouldIncludeBuyZone(buyFound[i]))
                {
                    _buyZones.Add(buyFound[i]);
                }
            }

            // Buy zones use the same fallback, without a warning.
            if (_buyZones.Count == 0)
            {
                for (var i = 0; i < buyFound.Length; i++)
                {
                    if (buyFound[i] != null)
                    {
                        _buyZones.Add(buyFound[i]);
                    }
                }
            }
        }

        _zonesProbed = true;
        // MapHasSpawnZones reports this flag, and TryGetTeamSpawn warns about a missing team only
        // when it is true.
        _mapHasAnySpawnZones = _spawnZones.Count > 0;
        _lastRefresh = Time.unscaledTime;
    }

    static bool ShouldIncludeSpawnZone(BmTeamSpawnZone zone)
    {
        return zone != null && !HasDescendantComponent<BmTeamSpawnZone>(zone.transform);
    }

    static bool ShouldIncludeBuyZone(BmBuyZone zone)
    {
        return zone != null && !HasDescendantComponent<BmBuyZone>(zone.transform);
    }

    /// <summary>
    /// Walks depth-first over all descendants, not just direct children, and returns on the first
    /// match. The root's own components are not checked, so a zone never counts as its own
    /// descendant.
    /// </summary>
    static bool HasDescendantComponent<T>(Transform root) where T : Component
    {
        if (root == null)
        {
            return false;
        }

        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child == null)
            {
                continue;
            }

            if (child.GetComponent<T>() != null)
            {
                return true;
            }

            if (HasDescendantComponent<T>(child))
            {
                return true;
            }
        }

        return false;
    }

    static void EnsureFresh()
    {
        // Re-scans on first use, after Invalidate, or after more than five unscaled seconds. For
        // example, a last refresh at 20.0 with the time now at 25.1 triggers a scan. Unscaled time
        // keeps this running while timeScale is zero.
        if (!_zonesProbed || Time.unscaledTime - _lastRefresh > 5f)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Есть ли хотя бы одна командная зона спавна для данного team key.
    /// </summary>
    public static bool HasTeamSpawnZone(string teamKey)
    {
        EnsureFresh();
        // The key is lowercased before comparison, and null and empty both become the empty key.
        var key = string.IsNullOrEmpty(teamKey) ? "" : teamKey.ToLowerInvariant();
        for (var i = 0; i < _spawnZones.Count; i++)
        {
            var z = _spawnZones[i];
            if (z != null && z.TeamKey == key)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects the team's zones in scan order and wraps slot over them. For example, slot 5 with
    /// two matching zones picks the second (5 % 2 = 1). Returns null when the team has no zone.
    /// </summary>
    static BmTeamSpawnZone PickSpawnZone(string team, int slot)
    {
        EnsureFresh();
        var key = string.IsNullOrEmpty(team) ? "" : team.ToLowerInvariant();
        _pickSpawnScratch.Clear();
        for (var i = 0; i < _spawnZones.Count; i++)
        {
            var z = _spawnZones[i];
            if (z != null && z.TeamKey == key)
            {
                _pickSpawnScratch.Add(z);
            }
        }

        if (_pickSpawnScratch.Count == 0)
        {
            return null;
        }

        return _pickSpawnScratch[slot % _pickSpawnScratch.Count];
    }

    static BmBuyZone PickBuyZone(string team, int slot)
    {
        EnsureFresh();
        var key = string.IsNullOrEmpty(team) ? "" : team.ToLowerInvariant();
        _pickBuyScratch.Clear();
        for (var i = 0; i < _buyZones.Count; i++)
        {
            var z = _buyZones[i];
            if (z != null && z.TeamKey == key)
            {
                _pickBuyScratch.Add(z);
            }
        }

        if (_pickBuyScratch.Count == 0)
        {
            return null;
        }

        return _pickBuyScratch[slot % _pickBuyScratch.Count];
    }

    public static bool TryGetTeamSpawn(string team, out Vector3 position, out Quaternion rotation)
    {
        EnsureFresh();
        position = Vector3.zero;
        rotation = Quaternion.identity;
        var key = string.IsNullOrEmpty(team) ? "" : team.ToLowerInvariant();
        // Integer Random.Range excludes its upper bound, so the slot is 0 to 998 and the zone is
        // chosen at random among the team's matches.
        var z = PickSpawnZone(key, UnityEngine.Random.Range(0, 999));
        if (z == null)
        {
            // Warns once per key between re-scans, and only when the map has spawn zones at all,
            // so maps without zones stay silent.
            if (_mapHasAnySpawnZones && _warnedMissingTeam.Add(key))
            {
                Debug.LogWarning("[BmMapZoneRegistry] Нет BmTeamSpawnZone для team=" + key + ".");
            }

            return false;
        }

        // The point comes from the zone's top surface. If the zone can't produce one, the method
        // fails even though a zone exists.
        if (!z.TryGetRandomPointOnTopSurface(out position))
        {
            return false;
        }

        rotation = z.GetSpawnRotation();
        return true;
    }

    public static bool TryGetTeamSpawnForSlot(string team, int slot, out Vector3 position, out Quaternion rotation)
    {
        EnsureFresh();
        position = Vector3.zero;
        rotation = Quaternion.identity;
        var key = string.IsNullOrEmpty(team) ? "" : team.ToLowerInvariant();
        var z = PickSpawnZone(key, slot);
        if (z == null)
        {
            // With no zone for the team, the call goes to TryGetTeamSpawn, which looks up the same
            // team key and logs the one-time missing-team warning when the map has other spawn
            // zones.
            return TryGetTeamSpawn(key, out position, out rotation);
        }

        // The slot and 0.72 are handed to the zone, which places the point. A failure here does
        // not fall back to a random spawn.
        if (!z.TryGetSpawnPointForSlot(slot, out position, 0.72f))
        {
            return false;
        }

        rotation = z.GetSpawnRotation();
        return true;
    }

    /// <summary>Лежит ли точка в spawn-зоне команды по горизонтали (XZ).</summary>
    public static bool IsWorldPointInTeamSpawnZoneXZ(Vector3 worldPoint, string teamKey)
    {
        EnsureFresh();
        var key = string.IsNullOrEmpty(teamKey) ? "" : teamKey.ToLowerInvariant();
        for (var i = 0; i < _spawnZones.Count; i++)
        {
            var z = _spawnZones[i];
            if (z == null || z.TeamKey != key)
            {
                continue;
            }

            if (!z.ContainsWorldPointXZ(worldPoint))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>XZ + разумная высота вокруг 3D-коробки зоны спавна.</summary>
    public static bool IsWorldPointInTeamSpawnZone(Vector3 worldPoint, string teamKey)
    {
        EnsureFresh();
        var key = string.IsNullOrEmpty(teamKey) ? "" : teamKey.ToLowerInvariant();
        for (var i = 0; i < _spawnZones.Count; i++)
        {
            var z = _spawnZones[i];
            if (z == null || z.TeamKey != key || !z.ContainsWorldPointXZ(worldPoint))
            {
                continue;
            }

            // Checks height in the zone's local frame, measured from its transform position. The
            // point may sit up to 0.5 above the box top and up to 3 below its bottom. For example,
            // an EffectiveZoneSize.y of 4 gives half 2, so rel.y from -5 to 2.5 passes.
            var half = z.EffectiveZoneSize * 0.5f;
            var rel = Quaternion.Inverse(z.transform.rotation) * (worldPoint - z.transform.position);
            if (rel.y <= half.y + 0.5f && rel.y >= -half.y - 3f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Респавн/бот: перебор слотов, пока точка не окажется в своей зоне и вне зоны противника.</summary>
    public static bool TryGetSafeTeamSpawn(string teamKey, int slot, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        var key = string.IsNullOrEmpty(teamKey) ? "" : teamKey.ToLowerInvariant();
        // Only red and blue have an enemy key to test against, so any other key fails at once.
        if (key != "red" && key != "blue")
        {
            return false;
        }

        var enemyKey = key == "red" ? "blue" : "red";

        // Tries slot, slot+1 and slot+2, accepting the first point that is inside its own zone on
        // XZ and outside every enemy zone. A failed lookup ends the loop early, while a rejected
        // point moves on to the next slot.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var s = slot + attempt;
            if (!TryGetTeamSpawnForSlot(key, s, out var spawn, out var rot))
            {
                break;
            }

            if (!IsWorldPointInTeamSpawnZoneXZ(spawn, key))
            {
                continue;
            }

            if (IsWorldPointInTeamSpawnZoneXZ(spawn, enemyKey))
            {
                continue;
            }

            position = spawn;
            rotation = rot;
            return true;
        }

        // Next comes one random spawn with the same two checks. After that, the requested slot and
        // a random spawn are tried without any zone checks.
        if (TryGetTeamSpawn(key, out var defaultSpawn, out var defaultRot)
            && IsWorldPointInTeamSpawnZoneXZ(defaultSpawn, key)
            && !IsWorldPointInTeamSpawnZoneXZ(defaultSpawn, enemyKey))
        {
            position = defaultSpawn;
            rotation = defaultRot;
            return true;
        }

        if (TryGetTeamSpawnForSlot(key, slot, out position, out rotation))
        {
            return true;
        }

        return TryGetTeamSpawn(key, out position, out rotation);
    }

    /// <summary>
    /// Bots go through exactly the same checks and fallbacks as players.
    /// </summary>
    public static bool TryGetSafeBotSpawn(string teamKey, int slot, out Vector3 position, out Quaternion rotation)
    {
        return TryGetSafeTeamSpawn(teamKey, slot, out position, out rotation);
    }

    public static bool TryGetTeamBuySpawnForSlot(string team, int slot, out Vector3 position, out Quaternion rotation)
    {
        EnsureFresh();
        position = Vector3.zero;
        rotation = Quaternion.identity;
        var key = string.IsNullOrEmpty(team) ? "" : team.ToLowerInvariant();
        // Buy zones are picked like spawn zones, with the slot wrapped over the team's matches.
        var z = PickBuyZone(key, slot);
        if (z == null)
        {
            return false;
        }

        if (!z.TryGetSpawnPointForSlot(slot, out position, 0.72f))
        {
            return false;
        }

        rotation = z.GetSpawnRotation();
        return true;
    }

    public static bool TryGetNavMeshNearTeamBuyZone(string team, int slot, out Vector3 position, out Quaternion rotation)
    {
        EnsureFresh();
        position = Vector3.zero;
        rotation = Quaternion.identity;
        var key = string.IsNullOrEmpty(team) ? "" : team.ToLowerInvariant();
        var z = PickBuyZone(key, slot);
        if (z == null)
        {
            return false;
        }

        if (!z.TryGetSpawnPointForSlot(slot, out var buySpawn, 0.72f))
        {
            return false;
        }

        // First samples the navmesh within 12 units of the buy point. If that misses, it samples
        // again from 8 units higher with a 16-unit radius, which reaches surfaces up to 24 above
        // or 8 below the buy point.
        if (UnityEngine.AI.NavMesh.SamplePosition(buySpawn, out var navHit, 12f, UnityEngine.AI.NavMesh.AllAreas))
        {
            position = navHit.position;
            rotation = z.GetSpawnRotation();
            return true;
        }

        if (UnityEngine.AI.NavMesh.SamplePosition(buySpawn + Vector3.up * 8f, out navHit, 16f, UnityEngine.AI.NavMesh.AllAreas))
        {
            position = navHit.position;
            rotation = z.GetSpawnRotation();
            return true;
        }

        return false;
    }

    public static bool TryResolveTeamSpawn(string teamKey, int slot, out Vector3 position, out Quaternion rotation)
    {
        // Falls back in this order: checked team spawn, plain slot spawn, random spawn, a point in
        // the team's buy zone, then the navmesh near that buy zone. The first success wins.
        if (TryGetSafeTeamSpawn(teamKey, slot, out position, out rotation))
        {
            return true;
        }

        if (TryGetTeamSpawnForSlot(teamKey, slot, out position, out rotation))
        {
            return true;
        }

        if (TryGetTeamSpawn(teamKey, out position, out rotation))
        {
            return true;
        }

        if (TryGetTeamBuySpawnForSlot(teamKey, slot, out position, out rotation))
        {
            return true;
        }

        return TryGetNavMeshNearTeamBuyZone(teamKey, slot, out position, out rotation);
    }

    /// <summary>
    /// Always uses slot 0, which is the team's first zone in scan order. On failure, position is
    /// left unchanged.
    /// </summary>
    public static bool ClampToTeamSpawn(string teamKey, ref Vector3 position)
    {
        EnsureFresh();
        var z = PickSpawnZone(string.IsNullOrEmpty(teamKey) ? "" : teamKey.ToLowerInvariant(), 0);
        if (z == null)
        {
            return false;
        }

        if (!z.TryClampSpawnPosition(position, out var clamped))
        {
            return false;
        }

        position = clamped;
        return true;
    }

    public static bool TryClampToTeamSpawnZone(string teamKey, int slot, Vector3 candidate, out Vector3 position)
    {
        EnsureFresh();
        position = Vector3.zero;
        var z = PickSpawnZone(string.IsNullOrEmpty(teamKey) ? "" : teamKey.ToLowerInvariant(), slot);
        if (z == null)
        {
            return false;
        }

        if (!z.TryClampSpawnPosition(candidate, out position))
        {
            return false;
        }

        // Returns true only when the clamped point also lies in the zone on XZ, so position may
        // already hold the clamped point when false is returned.
        return z.ContainsWorldPointXZ(position);
    }

    /// <summary>
    /// Works the same way as the spawn variant, but against the team's slot-picked buy zone.
    /// </summary>
    public static bool TryClampToTeamBuyZone(string teamKey, int slot, Vector3 candidate, out Vector3 position)
    {
        EnsureFresh();
        position = Vector3.zero;
        var z = PickBuyZone(string.IsNullOrEmpty(teamKey) ? "" : teamKey.ToLowerInvariant(), slot);
        if (z == null)
        {
            return false;
        }

        if (!z.TryClampSpawnPosition(candidate, out position))
        {
            return false;
        }

        return z.ContainsWorldPointXZ(position);
    }

    public static bool IsWorldPointInTeamBuyZone(Vector3 worldPoint, string teamKey)
    {
        EnsureFresh();
        var key = string.IsNullOrEmpty(teamKey) ? "" : teamKey.ToLowerInvariant();
        for (var i = 0; i < _buyZones.Count; i++)
        {
            var z = _buyZones[i];
            if (z == null || z.TeamKey != key || !z.ContainsWorldPointXZ(worldPoint))
            {
                continue;
            }

            // Uses a tighter band than the spawn check: up to 0.35 above the box top and 2.8 below
            // its bottom. For example, half height 1 allows rel.y from -3.8 to 1.35.
            var half = z.EffectiveZoneSize * 0.5f;
            var rel = Quaternion.Inverse(z.transform.rotation) * (worldPoint - z.transform.position);
            if (rel.y <= half.y + 0.35f && rel.y >= -half.y - 2.8f)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsLocalPlayerInBuyZone()
    {
        var movement = GetLocalMovement();
        if (movement == null)
        {
            return false;
        }

        // The local team resolves to "none" when neither source reports red or blue, so only zones
        // keyed "none" can match.
        return IsWorldPointInTeamBuyZone(movement.transform.position, GetLocalTeamKey());
    }

    /// <summary>Одиночная комната BM: в комнате не больше одного игрока.</summary>
    public static bool IsSoloInBombRoom()
    {
        // Solo means the joined network room has at most one player, or the BombManager reports
        // exactly one server-side player; a server count of zero is ignored.
        if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null && MultiplayerNetwork.room.PlayerCount <= 1)
        {
            return true;
        }

        var bm = BombManager.Instance;
        if (bm != null && bm.ServerPlayersInRoom > 0 && bm.ServerPlayersInRoom < 2)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Matches the three pre-match phase names without regard to case.
    /// </summary>
    static bool IsBombPreMatchPhase(string phase)
    {
        return string.Equals(phase, "warmup", StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "waiting", StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Покупка разрешена в зоне закупки своей команды; в одиночной комнате — также в лобби-фазе BM или вне режима BM.</summary>
    public static bool IsBombWarmupShopAllowed()
    {
        // Outside an active bomb mode, or with a manager missing, buying is allowed in the buy
        // zone or when alone. In bomb mode outside the lobby phase, only the buy zone counts. In
        // the lobby phase, the solo case is allowed again.
        var bm = BombManager.Instance;
        if (bm == null || GameManager.instance == null || !GameManager.instance.IsBombGameModeActive())
        {
            return IsLocalPlayerInBuyZone() || IsSoloInBombRoom();
        }

        if (!bm.IsBombLobbyPhase())
        {
            return IsLocalPlayerInBuyZone();
        }

        if (IsLocalPlayerInBuyZone())
        {
            return true;
        }

        return IsSoloInBombRoom();
    }

    static string GetLocalTeamKey()
    {
        // The network player's team takes precedence over GameManager.CurrentTeam. Any other team
        // value falls through, ending at "none".
        if (MultiplayerNetwork.player != null)
        {
            var t = MultiplayerNetwork.player.GetTeam();
            if (t == MultiplayerTeams.Team.red)
            {
                return "red";
            }

            if (t == MultiplayerTeams.Team.blue)
            {
                return "blue";
            }
        }

        if (GameManager.instance != null)
        {
            if (GameManager.instance.CurrentTeam == MultiplayerTeams.Team.red)
            {
                return "red";
            }

            if (GameManager.instance.CurrentTeam == MultiplayerTeams.Team.blue)
            {
                return "blue";
            }
        }

        return "none";
    }

    static PlayerMovementController GetLocalMovement()
    {
        // Prefers the controller known to the weapon manager, then searches under the network
        // player's TagObject, which only works when TagObject holds a GameObject.
        if (PlayerWeaponManager.instance != null)
        {
            var movement = PlayerWeaponManager.instance.PlayerMovementController;
            if (movement != null)
            {
                return movement;
            }
        }

        var go = MultiplayerNetwork.player?.TagObject as GameObject;
        if (go == null)
        {
            return null;
        }

        return go.GetComponentInChildren<PlayerMovementController>();
    }
}
