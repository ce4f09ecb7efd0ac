/*
 * Keeps the roster, scene objects and team sides of locally simulated bots in line with room
 * custom properties; the master client registers and spawns them, and other clients mirror them.
 * Each bot slot maps to a negative player id (slot 0 is -101, slot 1 is -102, and so on), capped
 * at twelve slots. EnsureBotsSpawned and AdoptBotsOnMasterSwitch share one pass: prune stale
 * roster entries, dedupe duplicate scene roots, reconcile the id registry from the scene, balance
 * teams, then register and instantiate missing slots. Static caches hold slot teams, per-slot
 * nicknames, death points, bomb-round dead ids and throttle timestamps. The file also staggers bot
 * thinking across frames and caches scene scans.
 */
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.AI;
using TallaFen.TS.Gameplay;
using Hashtable = ExitGames.Client.Photon.Hashtable;

/// <summary>
/// Client-created bots and sync helpers.
/// </summary>
public static class BotNavSync
{
    /// <summary>
    /// Bot ids are derived as this base minus the slot, so slot 0 is -101 and slot 11 is -112;
    /// SlotFromBotId inverts the mapping.
    /// </summary>
    private const int ClientBotPlayerIdBase = -101;
    /// <summary>
    /// Ids at or below this value are treated as server-side bot actors. They are listed only in
    /// rooms flagged "serverBots", and PruneStaleBotPlayers always drops them from the local
    /// roster.
    /// </summary>
    private const int ServerBotActorIdFallback = -9100000;

    /// <summary>
    /// Bot ids this class currently treats as its own. Spawning, network registration and
    /// ReconcileBotRegistryFromScene add to it; DestroyBotObject and CleanupBots remove from it.
    /// </summary>
    private static readonly HashSet<int> _botPlayerIds = new HashSet<int>();
    /// <summary>
    /// Network view ids of spawned bot objects, which CleanupBots uses to destroy them through the
    /// network layer.
    /// </summary>
    private static readonly List<int> _botViewIds = new List<int>();
    /// <summary>
    /// Ids with a pending timed respawn. The coroutine proceeds only if it can still remove its own
    /// id, so clearing or removing an entry cancels that respawn.
    /// </summary>
    private static readonly HashSet<int> _respawnScheduled = new HashSet<int>();
    /// <summary>
    /// Last death position per bot, recorded only when it lies away from every spawn point. It is
    /// read once by TryConsumeReturnPoint and then removed.
    /// </summary>
    private static readonly Dictionary<int, Vector3> _botReturnPoints = new Dictionary<int, Vector3>();
    /// <summary>
    /// Per team, the most recent bot death position; the matching entry in _teamHotspotTimes holds
    /// its Time.time stamp for the age check in TryGetTeamHotspot.
    /// </summary>
    private static readonly Dictionary<MultiplayerTeams.Team, Vector3> _teamHotspots = new Dictionary<MultiplayerTeams.Team, Vector3>();
    private static readonly Dictionary<MultiplayerTeams.Team, float> _teamHotspotTimes = new Dictionary<MultiplayerTeams.Team, float>();
    /// <summary>
    /// Slot-to-team cache. Once a slot holds red or blue, ResolveBotTeamForSlot and SyncAllBotTeams
    /// keep that side instead of rebalancing. It is emptied per slot by UnregisterBotPlayer and
    /// entirely by CleanupBots.
    /// </summary>
    private static readonly Dictionary<int, MultiplayerTeams.Team> _assignedSlotTeams = new Dictionary<int, MultiplayerTeams.Team>();
    /// <summary>
    /// Nickname chosen for each slot, kept so a respawned bot reuses its name for the rest of the
    /// match.
    /// </summary>
    private static readonly Dictionary<int, string> _matchBotNickBySlot = new Dictionary<int, string>();
    /// <summary>
    /// Controllers that registered themselves; GetActiveBotControllers turns this list into a
    /// cached array.
    /// </summary>
    private static readonly List<ClientBotController> _activeBotControllers = new List<ClientBotController>();
    /// <summary>
    /// Bot ids eliminated in the current bomb round. They block respawn until ClearBmRoundDeadBots
    /// runs.
    /// </summary>
    private static readonly HashSet<int> _bmDeadBotIdsThisRound = new HashSet<int>();
    /// <summary>
    /// Re-entrancy guard for EnsureBotsSpawned; AdoptBotsOnMasterSwitch also returns early while it
    /// is set.
    /// </summary>
    private static bool _spawnInProgress;
    private static bool _bombBotsActiveCache;
    private static float _activeBotCacheAt;
    private static ClientBotController[] _activeBotCacheScratch;
    /// <summary>
    /// Starts at -1 so the first call in any frame reads the live value.
    /// </summary>
    private static int _bombBotsActiveCacheFrame = -1;
    private static ClientBotController[] _activeBotCache = System.Array.Empty<ClientBotController>();
    /// <summary>
    /// Example: id -103 gives |-103 + 101| = 2. Ids that do not come from the base, such as -100,
    /// still yield a slot (1 here), so callers re-check that id equals base minus slot.
    /// </summary>
    public static int SlotFromBotId(int botPlayerId)
    {
        return Mathf.Abs(botPlayerId - ClientBotPlayerIdBase);
    }

    /// <summary>
    /// Reads BombBotSync.IsBombBotsActive at most once per frame; every later call in the same
    /// frame returns the stored answer.
    /// </summary>
    public static bool IsBombBotsActiveCachedForFrame()
    {
        int frame = Time.frameCount;
        if (_bombBotsActiveCacheFrame != frame)
        {
            _bombBotsActiveCacheFrame = frame;
            _bombBotsActiveCache = BombBotSync.IsBombBotsActive();
        }
        return _bombBotsActiveCache;
    }

    /// <summary>
    /// Null and already-registered controllers are ignored. A new entry resets the snapshot age so
    /// the next GetActiveBotControllers call rebuilds it.
    /// </summary>
    public static void RegisterActiveBotController(ClientBotController ctrl)
    {
        if (ctrl == null)
            return;
        if (!_activeBotControllers.Contains(ctrl))
        {
            _activeBotControllers.Add(ctrl);
            InvalidateActiveBotControllerCache();
        }
    }

    /// <summary>
    /// The cache is invalidated only when the controller was actually in the list.
    /// </summary>
    public static void UnregisterActiveBotController(ClientBotController ctrl)
    {
        if (ctrl == null)
            return;
        if (_activeBotControllers.Remove(ctrl))
            InvalidateActiveBotControllerCache();
    }

    /// <summary>Snapshot of active bot controllers; cached up to ~0.5s to avoid List alloc every frame.</summary>
    public static ClientBotController[] GetActiveBotControllers()
    {
        // A snapshot is reused for up to 0.5 unscaled seconds, but only when it is non-empty; an
        // empty result is rebuilt on every call.
        float now = Time.unscaledTime;
        if (now - _activeBotCacheAt < 0.5f && _activeBotCache.Length > 0)
            return _activeBotCache;

        // Walks backwards so RemoveAt does not skip entries while dropping destroyed controllers,
        // which compare equal to null in Unity.
        for (int i = _activeBotControllers.Count - 1; i >= 0; i--)
        {
            if (_activeBotControllers[i] == null)
                _activeBotControllers.RemoveAt(i);
        }

        int n = _activeBotControllers.Count;
        if (n == 0)
        {
            _activeBotCache = System.Array.Empty<ClientBotController>();
        }
        else
        {
            // The scratch buffer only grows, to at least eight entries. The returned array is
            // reallocated only when the count changes, so a caller holding an older snapshot of
            // the same length sees it overwritten in place.
            if (_activeBotCacheScratch == null || _activeBotCacheScratch.Length < n)
                _activeBotCacheScratch = new ClientBotController[Mathf.Max(n, 8)];
            _activeBotControllers.CopyTo(_activeBotCacheScratch, 0);
            if (_activeBotCache.Length != n)
                _activeBotCache = new ClientBotController[n];
            System.Array.Copy(_activeBotCacheScratch, _activeBotCache, n);
        }

        _activeBotCacheAt = now;
        return _activeBotCache;
    }

    public static void InvalidateActiveBotControllerCache()
    {
        _activeBotCacheAt = 0f;
    }
    /// <summary>
    /// Tries the map zone registry first. If that fails, the registry is invalidated and rebuilt
    /// for one more try, and then GameManager spawn transforms are used. A false result makes
    /// RespawnClientBot give up on the spawn.
    /// </summary>
    internal static bool TryResolveBotSpawnPos(GameManager gm, string teamKey, int slot, out Vector3 pos, out Quaternion rot)
    {
        pos = Vector3.zero;
        rot = Quaternion.identity;
        BmMapZoneRegistry.Refresh();
        if (BmMapZoneRegistry.TryResolveTeamSpawn(teamKey, slot, out pos, out rot))
            return true;
        BmMapZoneRegistry.Invalidate();
        BmMapZoneRegistry.Refresh();
        if (BmMapZoneRegistry.TryResolveTeamSpawn(teamKey, slot, out pos, out rot))
            return true;
        return gm != null && gm.TryPickSpawnTransform(teamKey, out pos, out rot, slot);
    }
    /// <summary>
    /// A bot with a ClientBotController grounds itself. Otherwise a CharacterController is needed
    /// to place the feet, and the transform is then pulled onto the NavMesh; objects with neither
    /// are left untouched.
    /// </summary>
    internal static void FinalizeBotSpawnPosition(GameObject botObj)
    {
        if (botObj == null)
            return;
        var controller = botObj.GetComponent<ClientBotController>();
        if (controller != null)
        {
            controller.SnapToSpawnGround();
            return;
        }
        var cc = botObj.GetComponent<CharacterController>();
        if (cc == null)
            return;
        CharacterSpawnPlacement.PlaceFeetOnGround(botObj.transform, cc, botObj.transform.position);
        SnapTransformToNavMesh(botObj.transform);
    }
    private static void SnapTransformToNavMesh(Transform t)
    {
        if (t == null)
            return;
        // First samples within 8 units of the current position. If nothing is found, it samples
        // again from 8 units higher with a 14-unit radius, which helps when the spawn point sits
        // below the mesh.
        if (NavMesh.SamplePosition(t.position, out var hit, 8f, NavMesh.AllAreas) ||
            NavMesh.SamplePosition(t.position + Vector3.up * 8f, out hit, 14f, NavMesh.AllAreas))
        {
            var c = hit.position;
            // Moves only when the NavMesh point is more than 0.2 units away (0.04 squared), so
            // small offsets do not jitter the transform.
            if ((c - t.position).sqrMagnitude > 0.04f)
                t.position = c;
        }
    }
    private struct HumanTeamCounts { public int Red; public int Blue; }
    /// <summary>
    /// Counts only non-negative, active player ids, so bots never influence the human balance.
    /// Outside a room both counts are zero.
    /// </summary>
    private static HumanTeamCounts CountHumanTeams()
    {
        HumanTeamCounts r = new HumanTeamCounts();
        if (!MultiplayerNetwork.inRoom)
            return r;
        foreach (var kv in MultiplayerNetwork.allPlayers)
        {
            if (kv.Key < 0 || kv.Value == null || kv.Value.IsInactive)
                continue;
            var team = kv.Value.GetTeam();
            if (team == MultiplayerTeams.Team.red)
                r.Red++;
            else if (team == MultiplayerTeams.Team.blue)
                r.Blue++;
        }
        return r;
    }
    private static bool ShouldDeferBotSpawnUntilTeamPick()
    {
        return false;
    }
    /// <summary>
    /// Replays a fill of slots 0 to target-1 starting from the human counts. Each slot joins the
    /// smaller side (red on ties), except slot 1, which takes the side opposite the first pick.
    /// Example with humans red 2 and blue 1: slot 0 goes blue, slot 1 red, slot 2 blue (3 against 3
    /// would go red on the next tie). Slots outside the range, or calls outside a room, give none.
    /// </summary>
    public static MultiplayerTeams.Team ComputeTeamForSlot(int slot)
    {
        if (!MultiplayerNetwork.inRoom)
            return MultiplayerTeams.Team.none;
        int target = GetTargetBotCount();
        if (slot < 0 || slot >= target)
            return MultiplayerTeams.Team.none;
        var counts = CountHumanTeams();
        int red = counts.Red;
        int blue = counts.Blue;
        MultiplayerTeams.Team firstTeam = red <= blue
            ? MultiplayerTeams.Team.red
            : MultiplayerTeams.Team.blue;
        for (int s = 0; s < target; s++)
        {
            MultiplayerTeams.Team t;
            // Slot 1 always goes to the side opposite the first pick.
            if (target >= 2 && s == 1)
                t = firstTeam == MultiplayerTeams.Team.red ? MultiplayerTeams.Team.blue : MultiplayerTeams.Team.red;
            else
                t = (red <= blue) ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
            if (t == MultiplayerTeams.Team.red)
                red++;
            else
                blue++;
            if (s == slot)
                return t;
        }
        return slot % 2 == 0 ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
    }

    /// <summary>
    /// Unlike ResolveBotTeamForSlot, this caches only a team read from the roster. The parity
    /// fallback and the computed result are not stored, and a cached none is returned as is.
    /// </summary>
    public static MultiplayerTeams.Team GetTeamForSlot(int slot)
    {
        if (_assignedSlotTeams.TryGetValue(slot, out var cached))
            return cached;
        int botPlayerId = ClientBotPlayerIdBase - slot;
        if (MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var bp) && bp != null)
        {
            MultiplayerTeams.Team team = bp.GetTeam();
            if (team != MultiplayerTeams.Team.none)
            {
                _assignedSlotTeams[slot] = team;
                return team;
            }
        }
        if (!MultiplayerNetwork.isMasterClient)
        {
            // Non-master clients fall back to a fixed split: evens red, odds blue.
            return (slot % 2 == 0) ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
        }
        return ComputeTeamForSlot(slot);
    }
    /// <summary>
    /// Only negative ids and a real side are accepted. As master with a live connection, the side
    /// is sent as a networked custom property; otherwise only the local property table changes. The
    /// cache and scene object are updated either way.
    /// </summary>
    public static void SetBotPlayerTeam(int botPlayerId, MultiplayerTeams.Team team, bool networkSync = true)
    {
        if (botPlayerId >= 0 || team == MultiplayerTeams.Team.none)
            return;
        int slot = SlotFromBotId(botPlayerId);
        _assignedSlotTeams[slot] = team;

        if (MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var bp) && bp != null)
        {
            if (networkSync && MultiplayerNetwork.isMasterClient && MultiplayerNetwork.connected)
            {
                Hashtable team2 = new Hashtable { { "team", (byte)team } };
                bp.SetCustomProperties(team2);
            }
            else
            {
                bp.CustomProperties["team"] = (byte)team;
            }
        }

        ApplyBotTeamToSceneObject(botPlayerId, team);
    }

    /// <summary>
    /// Pushes the side to both the bot controller and PlayerStats on the canonical root, if one
    /// exists in the scene.
    /// </summary>
    public static void ApplyBotTeamToSceneObject(int botPlayerId, MultiplayerTeams.Team team)
    {
        if (team == MultiplayerTeams.Team.none)
            return;
        GameObject botObj = FindBotRootObject(botPlayerId);
        if (botObj == null)
            return;
        var ctrl = botObj.GetComponent<ClientBotController>();
        ctrl?.SyncTeam(team);
        var stats = botObj.GetComponent<TallaFen.TS.Player.PlayerStats>();
        if (stats != null)
            stats.PlayerTeam = team;
    }

    /// <summary>Keep scoreboard / ClientBotController team in sync with MultiplayerPlayer CustomProperties.</summary>
    public static void SyncBotTeamsFromPhotonPlayers()
    {
        if (!MultiplayerNetwork.inRoom)
            return;
        int target = GetTargetBotCount();
        for (int s = 0; s < target; s++)
        {
            int botPlayerId = ClientBotPlayerIdBase - s;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var mp) || mp == null)
                continue;
            var team = mp.GetTeam();
            if (team != MultiplayerTeams.Team.none)
            {
                _assignedSlotTeams[s] = team;
                ApplyBotTeamToSceneObject(botPlayerId, team);
            }
        }
    }
    /// <summary>
    /// Throttled to one dedupe per 0.4 unscaled seconds, because the spawn and destroy paths all
    /// request it back to back.
    /// </summary>
    public static void RequestDedupeBotObjects()
    {
        if (!MultiplayerNetwork.inRoom)
            return;
        float now = Time.unscaledTime;
        if (now - _dedupeBotAt < 0.4f)
            return;
        _dedupeBotAt = now;
        DedupeBotObjects();
    }

    /// <summary>
    /// Example: -102 passes for slot 1 when the target is at least 2. An id of -100 maps to slot 1,
    /// but -101 - 1 is -102, so it is rejected.
    /// </summary>
    public static bool IsManagedClientBotId(int playerId)
    {
        if (playerId >= 0 || !IsBotsEnabledInRoom())
            return false;
        int slot = SlotFromBotId(playerId);
        if (playerId != ClientBotPlayerIdBase - slot)
            return false;
        return slot >= 0 && slot < GetTargetBotCount();
    }

    /// <summary>
    /// Humans and null entries are always listed. Server bot actors are listed only in server-bot
    /// rooms. Any other negative id must be a managed client bot and must not carry a server-bot
    /// userId.
    /// </summary>
    public static bool ShouldIncludeBotInRoomList(MultiplayerPlayer player)
    {
        if (player == null || player.ID >= 0)
            return true;
        if (IsServerBotsRoom() && player.ID <= ServerBotActorIdFallback)
            return true;
        if (!IsManagedClientBotId(player.ID))
            return false;
        if (player.CustomProperties != null && player.CustomProperties.ContainsKey("userId"))
        {
            string uid = player.CustomProperties["userId"]?.ToString();
            if (!string.IsNullOrEmpty(uid) && uid.StartsWith("__srv_bot_", System.StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Ids are gathered first and removed afterwards because the roster dictionary cannot change
    /// while it is enumerated. Dropped are server-range ids, entries whose userId starts with the
    /// server-bot prefix, ids that are not base minus slot, and slots at or above target.
    /// </summary>
    public static void PruneStaleBotPlayers(int target)
    {
        if (!MultiplayerNetwork.inRoom)
            return;
        List<int> remove = new List<int>();
        foreach (var kv in MultiplayerNetwork.allPlayers)
        {
            int id = kv.Key;
            if (id >= 0)
                continue;
            if (id <= ServerBotActorIdFallback)
            {
                remove.Add(id);
                continue;
            }
            var props = kv.Value?.CustomProperties;
            string us = null;
            bool isServerCustom = props != null
                && props.TryGetValue("userId", out object uid)
                && !string.IsNullOrEmpty(us = uid?.ToString())
                && us.StartsWith("__srv_bot_", System.StringComparison.Ordinal);
            if (isServerCustom)
            {
                remove.Add(id);
                continue;
            }
            int slot = SlotFromBotId(id);
            if (id != ClientBotPlayerIdBase - slot || slot >= target)
                remove.Add(id);
        }
        for (int i = 0; i < remove.Count; i++)
            UnregisterBotPlayer(remove[i]);
        SyncBotTeamsFromPhotonPlayers();
    }
    /// <summary>
    /// Master only. For each slot the side comes from a cached red or blue, then the roster side,
    /// then the currently smaller side, counting humans plus bots placed so far. The roster is
    /// written only when its side differs, and bomb mode also reports the result to the game
    /// server. This path has no slot-1 opposite rule.
    /// </summary>
    public static void SyncAllBotTeams()
    {
        if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient)
            return;
        int target = GetTargetBotCount();
        var counts = CountHumanTeams();
        int simRed = counts.Red;
        int simBlue = counts.Blue;
        for (int slot = 0; slot < target; slot++)
        {
            int botPlayerId = ClientBotPlayerIdBase - slot;
            MultiplayerTeams.Team team = MultiplayerTeams.Team.none;
            if (_assignedSlotTeams.TryGetValue(slot, out var assigned))
            {
                if (assigned == MultiplayerTeams.Team.red || assigned == MultiplayerTeams.Team.blue)
                    team = assigned;
            }
            MultiplayerTeams.Team photonTeam = MultiplayerTeams.Team.none;
            if (MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var bp) && bp != null)
            {
                photonTeam = bp.GetTeam();
                if (team == MultiplayerTeams.Team.none)
                {
                    // No cached side for this slot: take the side from the Photon roster.
                    // ComputeTeamForSlot-style balancing is the backfill when Photon has nothing.
                    if (photonTeam == MultiplayerTeams.Team.red || photonTeam == MultiplayerTeams.Team.blue)
                        team = photonTeam;
                }
            }
            if (team == MultiplayerTeams.Team.none)
                team = simRed <= simBlue ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
            _assignedSlotTeams[slot] = team;
            if (team == MultiplayerTeams.Team.red)
                simRed++;
            else
                simBlue++;

            if (photonTeam != team)
                SetBotPlayerTeam(botPlayerId, team);
            else
                ApplyBotTeamToSceneObject(botPlayerId, team);
        }
        MultiplayerTeams.UpdateTeams();
        if (GameManager.instance != null && GameManager.instance.IsBombGameModeActive())
            SyncBotRosterToGameServer(target);
    }
    /// <summary>
    /// Sends one entry per slot with the side as "red", "blue" or "none" and the roster nickname,
    /// which is null when the slot has no roster entry.
    /// </summary>
    public static void SyncBotRosterToGameServer(int target)
    {
        if (!MultiplayerNetwork.isMasterClient || target <= 0 || GameManager.instance == null)
            return;
        var roster = new List<(int slot, string team, string nick)>();
        for (int s = 0; s < target; s++)
        {
            int botPlayerId = ClientBotPlayerIdBase - s;
            var team = GetTeamForSlot(s);
            string t = team == MultiplayerTeams.Team.red ? "red" : team == MultiplayerTeams.Team.blue ? "blue" : "none";
            string nick = null;
            if (MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var mp) && mp != null)
                nick = mp.NickName;
            roster.Add((s, t, nick));
        }
        GameManager.instance.ReportBotRosterToGameServer(target, roster);
    }

    /// <summary>Remember where a bot died so the next spawn can prefer returning there.</summary>
    public static void RecordBotDeathPosition(int botPlayerId, Vector3 worldPos)
    {
        // Deaths within 13 units of any spawn are ignored entirely, so they update neither the
        // return point nor the team hotspot.
        if (IsNearAnySpawn(worldPos))
            return; // not useful — spawn is already spawn
        _botReturnPoints[botPlayerId] = worldPos;
        if (MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var mp) && mp != null)
        {
            var team = mp.GetTeam();
            if (team != MultiplayerTeams.Team.none)
            {
                _teamHotspots[team] = worldPos;
                _teamHotspotTimes[team] = Time.time;
            }
        }
    }

    /// <summary>
    /// The stored point is removed even when it is rejected. It is re-checked against spawns
    /// because spawn arrays may have changed since it was recorded.
    /// </summary>
    public static bool TryConsumeReturnPoint(int botPlayerId, out Vector3 point)
    {
        if (_botReturnPoints.TryGetValue(botPlayerId, out point))
        {
            _botReturnPoints.Remove(botPlayerId);
            return !IsNearAnySpawn(point);
        }
        point = Vector3.zero;
        return false;
    }

    public static bool TryGetTeamHotspot(MultiplayerTeams.Team team, float maxAgeSec, out Vector3 point)
    {
        if (team == MultiplayerTeams.Team.none)
        {
            point = Vector3.zero;
            return false;
        }
        // The age limit is floored at 0.1 seconds, so a zero or negative maxAgeSec still accepts a
        // point recorded within that window.
        if (_teamHotspots.TryGetValue(team, out point) &&
            _teamHotspotTimes.TryGetValue(team, out float t) &&
            Time.time - t <= Mathf.Max(0.1f, maxAgeSec))
            return true;
        point = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Compares squared distances against red, blue and deathmatch spawn objects; the default
    /// 13-unit radius becomes 169. Without a GameManager nothing counts as near.
    /// </summary>
    private static bool IsNearAnySpawn(Vector3 pos, float radius = 13f)
    {
        var gm = GameManager.instance;
        if (gm == null)
            return false;
        float r2 = radius * radius;
        if (IsNearSpawnArray(pos, gm.RedTeamSpawns, r2)) return true;
        if (IsNearSpawnArray(pos, gm.BlueTeamSpawns, r2)) return true;
        if (IsNearSpawnArray(pos, gm.DeathMatchSpawns, r2)) return true;
        return false;
    }

    private static bool IsNearSpawnArray(Vector3 pos, GameObject[] spawns, float radiusSqr)
    {
        if (spawns == null)
            return false;
        for (int i = 0; i < spawns.Length; i++)
        {
            var sp = spawns[i];
            if (sp == null)
                continue;
            if ((sp.transform.position - pos).sqrMagnitude <= radiusSqr)
                return true;
        }
        return false;
    }
    public static void LogDup(string msg) { }
    /// <summary>
    /// Counts surplus bot roots per negative owner id. Example: an owner with three roots adds 2,
    /// an owner with one root adds 0.
    /// </summary>
    public static int GetDuplicateBotModelCount()
    {
        Dictionary<int, int> byOwner = new Dictionary<int, int>();
        var roots = CollectBotRoots();
        for (int i = 0; i < roots.Count; i++)
        {
            var go = roots[i];
            var nv = go.GetComponent<TallaFen.TS.Multiplayer.NetworkView>();
            if (nv == null || nv.ownerId >= 0)
                continue;
            if (!byOwner.ContainsKey(nv.ownerId))
                byOwner[nv.ownerId] = 0;
            byOwner[nv.ownerId]++;
        }
        int dupes = 0;
        foreach (var count in byOwner.Values)
            if (count > 1)
                dupes += count - 1;
        return dupes;
    }
    /// <summary>
    /// Accepts a real bool, or the strings "True", "true" and "1"; null and every other value read
    /// as false.
    /// </summary>
    private static bool ToBoolProp(object v)
    {
        if (v is bool b)
            return b;
        string s = v?.ToString();
        return s == "True" || s == "true" || s == "1";
    }

    private static bool IsServerBotsRoom()
    {
        var props = MultiplayerNetwork.room?.CustomProperties;
        return props != null && props.ContainsKey("serverBots") && ToBoolProp(props["serverBots"]);
    }

    public static bool IsServerBotActor(int playerId)
    {
        return playerId <= ServerBotActorIdFallback && IsServerBotsRoom();
    }

    /// <summary>
    /// Either flag property, or one of three fixed room names compared without case, marks a room
    /// where client bots never run.
    /// </summary>
    public static bool IsPublicHumansOnlyRoom()
    {
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room == null)
            return false;
        var props = MultiplayerNetwork.room.CustomProperties;
        if (props != null)
        {
            if (props.ContainsKey("humansOnly") && ToBoolProp(props["humansOnly"]))
                return true;
            if (props.ContainsKey("publicRoom") && ToBoolProp(props["publicRoom"]))
                return true;
        }
        // Dedicated public BM rooms (tdm_public_*) never run client bot loops.
        string name = MultiplayerNetwork.room.Name ?? "";
        return name.Equals("tdm_public_1", System.StringComparison.OrdinalIgnoreCase) ||
               name.Equals("tdm_public_sandstone", System.StringComparison.OrdinalIgnoreCase) ||
               name.Equals("tdm_public_prison", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A positive count always means bots are allowed, even if "bots" is false. Otherwise a falsy
    /// "bots" property or a count of exactly 0 disables them. "bot_count" is read before
    /// "botCount", and unparseable values count as absent (-1).
    /// </summary>
    public static bool RoomHasBotsExplicitlyDisabled()
    {
        var props = MultiplayerNetwork.room?.CustomProperties;
        if (props == null)
            return false;
        int botCount = -1;
        if (props.TryGetValue("bot_count", out object bc) || props.TryGetValue("botCount", out bc))
        {
            if (bc is int i) botCount = i;
            else if (!int.TryParse(bc?.ToString(), out botCount))
                botCount = -1;
        }
        if (botCount > 0)
            return false;
        if (props.ContainsKey("bots") && ToBoolProp(props["bots"]))
            return false;
        if (props.ContainsKey("bots") && !ToBoolProp(props["bots"]))
            return true;
        if (botCount == 0)
            return true;
        return false;
    }

    /// <summary>
    /// Bots run only in TDM and the bomb mode keys; null or empty modes are rejected.
    /// </summary>
    public static bool IsBotCapableGameMode(string gameMode)
    {
        if (string.IsNullOrEmpty(gameMode))
            return false;
        return string.Equals(gameMode, "TDM", System.StringComparison.OrdinalIgnoreCase) ||
               IsBombGameModeKey(gameMode);
    }

    /// <summary>True when the room explicitly asked for client bots (CreateRoom target / TDM settings).</summary>
    public static bool MasterHasBotCreateIntent()
    {
        // Only the master's own create-bots setting counts as intent, and only when the room's
        // "gm" property names a bot-capable mode.
        if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient || GameManager.instance == null)
            return false;
        if (!GameManager.instance.TdmCreateBotsEnabled)
            return false;
        var props = MultiplayerNetwork.room?.CustomProperties;
        if (props == null)
            return false;
        string gm = props.ContainsKey("gm") ? props["gm"]?.ToString() : null;
        return IsBotCapableGameMode(gm);
    }

    /// <summary>Reads the bot count from room props; 0 when absent or unreadable.</summary>
    public static int ReadBotCountFromProps(Hashtable props)
    {
        if (props == null)
            return 0;

        object bc = null;
        if (props.ContainsKey("bot_count"))
            bc = props["bot_count"];
        else if (props.ContainsKey("botCount"))
            bc = props["botCount"];
        else
            return 0;

        if (bc is int i)
            return i;
        if (bc is long l)
            return (int)l;
        if (int.TryParse(bc?.ToString(), out int parsed))
            return parsed;
        return 0;
    }

    private static int ReadBotCountFromProps()
    {
        return ReadBotCountFromProps(MultiplayerNetwork.room?.CustomProperties);
    }

    /// <summary>
    /// Aligns GameManager with synced room props so joiners do not enter GM while
    /// the host still shows 0 bots (blank createbots screen + no bot images).
    /// </summary>
    public static void SyncBotSettingsFromRoomProps()
    {
        // The order is significant. Server-bot rooms turn off client bots and clean up any that
        // exist. Humans-only rooms turn them off. An explicit disable is ignored when the master
        // itself asked for bots. Otherwise the GameManager settings switch on only when props or
        // intent give a positive target.
        if (!MultiplayerNetwork.inRoom || GameManager.instance == null)
            return;
        if (IsServerBotsRoom())
        {
            GameManager.instance.TdmCreateBotsEnabled = false;
            GameManager.instance.TdmCreateBotCount = 0;
            if (_botPlayerIds.Count > 0 || _botViewIds.Count > 0)
                CleanupBots();
            return;
        }
        if (IsPublicHumansOnlyRoom())
        {
            GameManager.instance.TdmCreateBotsEnabled = false;
            GameManager.instance.TdmCreateBotCount = 0;
            return;
        }
        if (RoomHasBotsExplicitlyDisabled())
        {
            if (MasterHasBotCreateIntent())
                return;
            GameManager.instance.TdmCreateBotsEnabled = false;
            GameManager.instance.TdmCreateBotCount = 0;
            return;
        }
        bool hasProps = RoomHasBotPropsConfigured();
        bool masterAsked = MasterHasBotCreateIntent();
        if (!hasProps && !masterAsked)
            return;
        int target = GetTargetBotCount();
        if (target <= 0)
            return;
        GameManager.instance.TdmCreateBotsEnabled = true;
        GameManager.instance.TdmCreateBotCount = target;
    }

    /// <summary>
    /// Resolves (and caches) the team for a client-bot slot without
    /// flipping based on later photon team changes.
    /// </summary>
    public static MultiplayerTeams.Team ResolveBotTeamForSlot(int slot)
    {
        // Cached none values are skipped so they can be resolved again. Every other result,
        // including the non-master parity fallback and the computed balance, is stored so a slot's
        // side stays fixed.
        if (_assignedSlotTeams.TryGetValue(slot, out var cached) && cached != MultiplayerTeams.Team.none)
            return cached;

        int botPlayerId = ClientBotPlayerIdBase - slot;
        if (MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var bp) && bp != null)
        {
            MultiplayerTeams.Team team = bp.GetTeam();
            if (team != MultiplayerTeams.Team.none)
            {
                _assignedSlotTeams[slot] = team;
                return team;
            }
        }

        // Non-master clients use a fixed split without writing to the roster: even slots red, odd
        // slots blue.
        if (!MultiplayerNetwork.isMasterClient)
        {
            var t = (slot % 2 == 0) ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
            _assignedSlotTeams[slot] = t;
            return t;
        }

        var resolved = ComputeTeamForSlot(slot);
        _assignedSlotTeams[slot] = resolved;
        return resolved;
    }

    public static bool IsBotsEnabledInRoom()
    {
        // Server-bot and humans-only rooms veto everything. Master intent is checked before the
        // explicit disable, so the host's own request overrides a disabled room.
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room?.CustomProperties == null)
            return false;
        if (IsServerBotsRoom())
            return false;
        if (IsPublicHumansOnlyRoom())
            return false;
        if (MasterHasBotCreateIntent())
            return true;
        if (RoomHasBotsExplicitlyDisabled())
            return false;
        if (RoomHasBotPropsConfigured())
            return true;
        return false;
    }

    private static bool IsBombGameModeKey(string gameMode)
    {
        if (string.IsNullOrEmpty(gameMode))
            return false;
        return string.Equals(gameMode, "BM", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(gameMode, "BMNO", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(gameMode, "BombMode", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the room explicitly configures bots (create bots menu / GM flow).</summary>
    public static bool RoomHasBotPropsConfigured()
    {
        var props = MultiplayerNetwork.room?.CustomProperties;
        if (props == null)
            return false;
        if (props.ContainsKey("bots"))
        {
            var v = props["bots"];
            if (v is bool enabled && enabled)
                return true;
            // Same truthy string set as ToBoolProp, applied inline.
            if (v?.ToString() == "True" || v?.ToString() == "true" || v?.ToString() == "1")
                return true;
        }
        if (props.TryGetValue("bot_count", out object bc) || props.TryGetValue("botCount", out bc))
        {
            if (bc is int i && i > 0)
                return true;
            if (bc is long l && l > 0)
                return true;
            if (int.TryParse(bc?.ToString(), out int parsed) && parsed > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Example: bot_count "20" gives 12. With no count, a truthy "bots" flag and GameManager count
    /// 0, the result is 3. With master intent and a GameManager count of 5, the result is 5 even in
    /// an explicitly disabled room, because intent is checked before the disable.
    /// </summary>
    public static int GetTargetBotCount()
    {
        if (IsPublicHumansOnlyRoom())
            return 0;
        int MaxHostBots = 12;
        int fromProps = ReadBotCountFromProps();
        if (fromProps > 0)
            return Mathf.Clamp(fromProps, 1, MaxHostBots);

        if (MasterHasBotCreateIntent())
        {
            var gmIntent = GameManager.instance;
            if (gmIntent != null && gmIntent.TdmCreateBotCount > 0)
                return Mathf.Clamp(gmIntent.TdmCreateBotCount, 1, MaxHostBots);
            return 3;
        }
        if (RoomHasBotsExplicitlyDisabled())
            return 0;

        if (!RoomHasBotPropsConfigured())
            return 0;

        var gm = GameManager.instance;
        if (gm != null && gm.TdmCreateBotCount > 0)
            return Mathf.Clamp(gm.TdmCreateBotCount, 1, MaxHostBots);
        // Props said bots — belt-and-suspenders if count was omitted but flag set.
        return 3;
    }
    /// <summary>
    /// Only negative ids are recorded; adding the same id twice has no effect.
    /// </summary>
    public static void MarkBotDeadForBmRound(int botPlayerId)
    {
        if (botPlayerId >= 0)
            return;
        _bmDeadBotIdsThisRound.Add(botPlayerId);
    }

    public static void ClearBmRoundDeadBots()
    {
        _bmDeadBotIdsThisRound.Clear();
    }
    private static bool IsBotMarkedDeadForBmRound(int botPlayerId)
    {
        // Returns false immediately for human ids and when no bot died this round.
        if (botPlayerId >= 0 || _bmDeadBotIdsThisRound.Count == 0)
            return false;
        return _bmDeadBotIdsThisRound.Contains(botPlayerId);
    }

    /// <summary>True when this client-bot slot was eliminated and must stay dead until server reselect.</summary>
    public static bool IsBotDeadForBmRound(int botPlayerId)
    {
        return IsBotMarkedDeadForBmRound(botPlayerId);
    }

    /// <summary>
    /// Applies only in bomb mode. Respawn is blocked while the MVP screen is showing, or while the
    /// phase is "active" or "round_end". The phase comes from BombManager, falling back to
    /// GameManager's last known phase when BombManager is missing or reports none.
    /// </summary>
    public static bool ShouldBlockBotRespawnDuringBmRound()
    {
        var gm = GameManager.instance;
        if (gm == null || !gm.IsBombGameModeActive())
            return false;

        var bmNow = BombManager.Instance;
        if (bmNow != null && bmNow.IsMvpBlockingRespawn)
            return true;

        string phase = bmNow != null ? (bmNow.ServerPhase ?? "") : "";
        if (string.IsNullOrEmpty(phase))
            phase = gm.GetKnownBmServerPhase();

        return string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "round_end", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Combines the per-bot round death mark with the global bomb-mode blocks; RespawnClientBot
    /// re-checks this before doing any work.
    /// </summary>
    private static bool CanRespawnBotSlotNow(int botPlayerId)
    {
        if (IsBotMarkedDeadForBmRound(botPlayerId))
            return false;
        var bm = BombManager.Instance;
        if (bm != null && bm.IsMvpBlockingRespawn)
            return false;
        if (ShouldBlockBotRespawnDuringBmRound())
            return false;
        return true;
    }
    /// <summary>
    /// True when any root exists for the id, including a dead body. HasAliveBotRoot additionally
    /// requires living PlayerStats with health above zero.
    /// </summary>
    public static bool HasLiveBotRoot(int botPlayerId)
    {
        return FindBotRootObject(botPlayerId) != null;
    }

    public static bool HasAliveBotRoot(int botPlayerId)
    {
        var roots = CollectBotRoots(botPlayerId);
        for (int i = 0; i < roots.Count; i++)
        {
            var go = roots[i];
            if (go == null)
                continue;
            var stats = go.GetComponent<PlayerStats>();
            if (stats != null && stats.isAlive && stats.PlayerHealth > 0)
                return true;
        }
        return false;
    }
    /// <summary>
    /// CollectBotRoots returns this shared list and clears it on the next call. Callers must finish
    /// with the result before anything else collects roots.
    /// </summary>
    private static readonly List<GameObject> _collectBotScratch = new List<GameObject>();
    private static readonly HashSet<int> _collectBotSeen = new HashSet<int>();

    /// <summary>
    /// Passing 0 collects roots for every bot; a negative id restricts them to that owner. Roots
    /// without a NetworkView pass the owner filter even when an id is given. Objects come from
    /// network objects plus registered controllers, deduplicated by instance id.
    /// </summary>
    private static List<GameObject> CollectBotRoots(int botPlayerId = 0)
    {
        void TryAdd(GameObject go)
        {
            if (go == null)
                return;
            int id = go.GetInstanceID();
            if (!_collectBotSeen.Add(id))
                return;
            var nv = go.GetComponent<NetworkView>();
            if (nv != null && nv.ownerId >= 0)
                return;
            if (botPlayerId != 0 && nv != null && nv.ownerId != botPlayerId)
                return;
            // PlayerStats may sit on the root or on any child, including inactive ones, so
            // server-controlled bots are excluded either way.
            var stats = go.GetComponent<PlayerStats>() ?? go.GetComponentInChildren<PlayerStats>(true);
            if (stats != null && stats.IsServerControlledBot)
                return;
            // Only consider physical bot roots that have either a PlayerStats or a
            // ClientBotController.
            if (stats == null && go.GetComponent<ClientBotController>() == null)
                return;
            _collectBotScratch.Add(go);
        }

        _collectBotScratch.Clear();
        _collectBotSeen.Clear();

        foreach (var kv in MultiplayerNetwork.networkObjects)
            TryAdd(kv.Value);

        var ctrls = GetActiveBotControllers();
        for (int i = 0; i < ctrls.Length; i++)
        {
            var ctrl = ctrls[i];
            if (ctrl != null)
                TryAdd(ctrl.gameObject);
        }

        return _collectBotScratch;
    }

    /// <summary>
    /// Scores roots by alive +1000, has PlayerStats +100, has controller +50, minus the view id.
    /// Example: two alive roots with stats and controller and views 1005 and 1012 score 145 and
    /// 138, so the lower view id wins.
    /// </summary>
    private static GameObject PickCanonicalBotRoot(List<GameObject> roots)
    {
        GameObject best = null;
        int bestScore = int.MinValue;
        for (int i = 0; i < roots.Count; i++)
        {
            var go = roots[i];
            if (go == null)
                continue;
            int score = 0;
            var stats = go.GetComponent<PlayerStats>();
            if (stats != null && stats.isAlive && stats.PlayerHealth > 0)
                score += 1000;
            if (stats != null)
                score += 100;
            if (go.GetComponent<ClientBotController>() != null)
                score += 50;
            var nv = go.GetComponent<NetworkView>();
            if (nv != null)
                score -= nv.viewID;
            if (score > bestScore)
            {
                bestScore = score;
                best = go;
            }
        }
        return best ?? (roots.Count > 0 ? roots[0] : null);
    }

    /// <summary>
    /// The master destroys through the network so every client removes the object. Other clients
    /// drop it from the local network object table and destroy only their copy.
    /// </summary>
    private static void DestroyBotGameObject(GameObject go)
    {
        if (go == null)
            return;
        var nv = go.GetComponent<NetworkView>();
        if (nv != null)
        {
            _botViewIds.Remove(nv.viewID);
            if (MultiplayerNetwork.isMasterClient)
                MultiplayerNetwork.Destroy(nv);
            else
            {
                MultiplayerNetwork.networkObjects.Remove(nv.viewID);
                Object.Destroy(go);
            }
        }
        else
            Object.Destroy(go);
    }

    /// <summary>
    /// Roots are grouped by negative view owner. Roots without a NetworkView get owner 0 and are
    /// skipped, so they are never deduped. Each group keeps its canonical root, the rest are
    /// destroyed, and then the registry is rebuilt from what remains.
    /// </summary>
    public static void DedupeBotObjects()
    {
        if (!MultiplayerNetwork.inRoom)
            return;
        var byOwner = new Dictionary<int, List<GameObject>>();
        var roots = CollectBotRoots();
        for (int i = 0; i < roots.Count; i++)
        {
            var go = roots[i];
            var nv = go.GetComponent<NetworkView>();
            int ownerId = nv != null ? nv.ownerId : 0;
            if (ownerId >= 0)
                continue;
            if (!byOwner.TryGetValue(ownerId, out var list))
            {
                list = new List<GameObject>();
                byOwner[ownerId] = list;
            }
            list.Add(go);
        }

        int removed = 0;
        foreach (var pair in byOwner)
        {
            if (pair.Value.Count <= 1)
                continue;
            var keep = PickCanonicalBotRoot(pair.Value);
            for (int i = 0; i < pair.Value.Count; i++)
            {
                var go = pair.Value[i];
                if (go == null || go == keep)
                    continue;
                DestroyBotGameObject(go);
                removed++;
            }
        }
        if (removed > 0)
            LogDup($"DEDUPE removed={removed} keepOwners={byOwner.Count} master={MultiplayerNetwork.isMasterClient}");

        ReconcileBotRegistryFromScene();
    }
    private static GameObject FindBotRootObject(int botPlayerId)
    {
        return PickCanonicalBotRoot(CollectBotRoots(botPlayerId));
    }
    private static float _dedupeBotAt;
    /// <summary>
    /// The Ensure throttle is reset so a human team pick triggers an immediate rebalance and spawn,
    /// unless a bomb round blocks respawns.
    /// </summary>
    public static void OnHumanTeamChosen()
    {
        if (!MultiplayerNetwork.isMasterClient || !IsBotsEnabledInRoom())
            return;
        _nextEnsureAllowedAt = 0f;
        SyncAllBotTeams();
        if (!ShouldBlockBotRespawnDuringBmRound())
            EnsureBotsSpawned();
    }
    /// <summary>
    /// Run by the client that just became master. In humans-only or bot-disabled rooms the bots are
    /// cleaned up; otherwise the new master dedupes, reconciles, rebalances, notifies controllers
    /// and respawns missing slots.
    /// </summary>
    public static void AdoptBotsOnMasterSwitch()
    {
        if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient)
            return;
        if (IsPublicHumansOnlyRoom() || RoomHasBotsExplicitlyDisabled())
        {
            CleanupBots();
            return;
        }
        if (!IsBotsEnabledInRoom())
            return;
        if (_spawnInProgress)
            return;
        _nextEnsureAllowedAt = 0f;
        RequestDedupeBotObjects();
        ReconcileBotRegistryFromScene();
        SyncAllBotTeams();
        int target = GetTargetBotCount();
        bool blockRespawn = ShouldBlockBotRespawnDuringBmRound();
        // Alive bots are only re-registered. Bots dead this round stay dead. During a blocked bomb
        // round an existing body is left alone. Any other slot has leftovers destroyed and is
        // respawned.
        for (int slot = 0; slot < target; slot++)
        {
            int botPlayerId = ClientBotPlayerIdBase - slot;
            EnsureBotSlotRegistered(slot);
            foreach (var root in CollectBotRoots(botPlayerId))
            {
                var ctrl = root != null ? root.GetComponent<ClientBotController>() : null;
                ctrl?.OnMasterClientChanged();
            }
            if (HasAliveBotRoot(botPlayerId))
            {
                if (!_botPlayerIds.Contains(botPlayerId))
                    _botPlayerIds.Add(botPlayerId);
                continue;
            }
            if (IsBotMarkedDeadForBmRound(botPlayerId))
                continue;
            if (blockRespawn && HasLiveBotRoot(botPlayerId))
                continue;
            if (!CanRespawnBotSlotNow(botPlayerId))
                continue;
            if (CountLiveBotObjects(botPlayerId) > 0)
                DestroyBotObject(botPlayerId);
            RespawnClientBot(slot, botPlayerId);
        }

        // Slots from target up to the twelve-slot cap lose their objects, roster entries and
        // registry ids. This shrinks the bot set when the configured count drops.
        for (int extra = target; extra < 12; extra++)
        {
            int botPlayerId = ClientBotPlayerIdBase - extra;
            DestroyBotObject(botPlayerId);
            if (MultiplayerNetwork.allPlayers.ContainsKey(botPlayerId))
                UnregisterBotPlayer(botPlayerId);
            _botPlayerIds.Remove(botPlayerId);
        }
        RequestDedupeBotObjects();
        RefreshSpawnMenuUi();
        LogDup($"ADOPT master switch target={target} dupes={GetDuplicateBotModelCount()}");
    }
    /// <summary>
    /// Reconciles the registry, dedupes and re-syncs sides without spawning, so nobody reappears
    /// mid-round.
    /// </summary>
    public static void ReconcileBotsMidRoundWithoutRespawn()
    {
        if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient || !IsBotsEnabledInRoom())
            return;

        ReconcileBotRegistryFromScene();
        RequestDedupeBotObjects();
        SyncBotTeamsFromPhotonPlayers();
    }

    /// <summary>
    /// Master-only main spawn pass. It leaves early while a spawn is running or while the MVP
    /// screen blocks respawn, and it prunes, dedupes and reconciles before spawning.
    /// </summary>
    public static void EnsureBotsSpawned()
    {
        if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient)
            return;
        if (!IsBotsEnabledInRoom())
            return;
        _ = BotNavVariety.MatchSeed;
        if (_spawnInProgress)
            return;
        {
            var bmEarly = BombManager.Instance;
            if (bmEarly != null && bmEarly.IsMvpBlockingRespawn)
                return;
        }
        int target = GetTargetBotCount();
        PruneStaleBotPlayers(target);
        RequestDedupeBotObjects();
        ReconcileBotRegistryFromScene();

        if (ShouldDeferBotSpawnUntilTeamPick())
        {
            for (int s = 0; s < target; s++)
            {
                int deferredId = ClientBotPlayerIdBase - s;
                DestroyBotObject(deferredId);
                EnsureBotSlotRegistered(s);
            }

            for (int s = target; s < 12; s++)
            {
                int botPlayerId = ClientBotPlayerIdBase - s;
                DestroyBotObject(botPlayerId);
                if (MultiplayerNetwork.allPlayers.ContainsKey(botPlayerId))
                    UnregisterBotPlayer(botPlayerId);
                _botPlayerIds.Remove(botPlayerId);
            }

            RefreshSpawnMenuUi();
            return;
        }

        // Within two seconds of the last full pass, only alive slots are counted, and the UI is
        // refreshed when every target slot is alive; no spawning happens.
        if (Time.unscaledTime < _nextEnsureAllowedAt)
        {
            int alive = 0;
            for (int s = 0; s < target; s++)
            {
                int bid = ClientBotPlayerIdBase - s;
                if (HasAliveBotRoot(bid))
                    alive++;
            }
            if (alive >= target)
                RefreshSpawnMenuUi();
            return;
        }
        // The guard and draw-animation suppression are undone in finally. The next two-second
        // window therefore starts even when the pass throws.
        _spawnInProgress = true;
        TallaFen.TS.Player.PlayerThirdPersonController.SuppressDrawAnimation = true;
        try
        {
        SyncAllBotTeams();
        for (int slot = 0; slot < target; slot++)
        {
            int botPlayerId = ClientBotPlayerIdBase - slot;
            EnsureBotSlotRegistered(slot);
            if (IsBotMarkedDeadForBmRound(botPlayerId))
                continue;
            if (HasAliveBotRoot(botPlayerId))
            {
                if (!_botPlayerIds.Contains(botPlayerId))
                    _botPlayerIds.Add(botPlayerId);
                continue;
            }
            if (!CanRespawnBotSlotNow(botPlayerId))
                continue;
            // A root exists but is not alive, such as a body. In a blocked bomb round it stays;
            // otherwise it is destroyed so the respawn does not leave a duplicate.
            if (CountLiveBotObjects(botPlayerId) > 0)
            {
                if (ShouldBlockBotRespawnDuringBmRound())
                    continue;
                DestroyBotObject(botPlayerId);
            }
            RespawnClientBot(slot, botPlayerId);
        }

        // Remove extra bots if room bot-count setting decreased.
        for (int extra = target; extra < 12; extra++)
        {
            int botPlayerId = ClientBotPlayerIdBase - extra;
            DestroyBotObject(botPlayerId);
            if (MultiplayerNetwork.allPlayers.ContainsKey(botPlayerId))
                UnregisterBotPlayer(botPlayerId);
            _botPlayerIds.Remove(botPlayerId);
        }
        RequestDedupeBotObjects();
        RefreshSpawnMenuUi();
        }
        finally
        {
            TallaFen.TS.Player.PlayerThirdPersonController.SuppressDrawAnimation = false;
            _spawnInProgress = false;
            _nextEnsureAllowedAt = Time.unscaledTime + 2f;
        }
    }

    /// <summary>
    /// Resets the match seed, destroys recorded bot objects by view id, unregisters recorded
    /// players and clears the slot team and nickname caches. Pending respawns, death points and the
    /// round dead set are left as they are.
    /// </summary>
    public static void CleanupBots()
    {
        BotNavVariety.ResetMatchSeed();
        foreach (var viewId in new List<int>(_botViewIds))
        {
            if (MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject botObj) && botObj != null)
            {
                var view = botObj.GetComponent<NetworkView>();
                if (view != null)
                    MultiplayerNetwork.Destroy(view);
                else
                    Object.Destroy(botObj);
            }
        }
        _botViewIds.Clear();
        foreach (int botPlayerId in new List<int>(_botPlayerIds))
            UnregisterBotPlayer(botPlayerId);
        _botPlayerIds.Clear();
        _assignedSlotTeams.Clear();
        _matchBotNickBySlot.Clear();
    }

    /// <summary>
    /// Counts every root for the id, whether alive or dead.
    /// </summary>
    private static int CountLiveBotObjects(int botPlayerId = 0)
    {
        return CollectBotRoots(botPlayerId).Count;
    }

    /// <summary>
    /// Adds every bot owner and view found in the scene. It then drops registered ids that have
    /// neither a scene root nor a roster entry; ids still in the roster stay registered.
    /// </summary>
    private static void ReconcileBotRegistryFromScene()
    {
        var inScene = new HashSet<int>();
        var roots = CollectBotRoots();
        for (int i = 0; i < roots.Count; i++)
        {
            var go = roots[i];
            var nv = go.GetComponent<NetworkView>();
            if (nv == null || nv.ownerId >= 0)
                continue;
            inScene.Add(nv.ownerId);
            _botPlayerIds.Add(nv.ownerId);
            if (!_botViewIds.Contains(nv.viewID))
                _botViewIds.Add(nv.viewID);
        }
        var toDrop = new List<int>();
        foreach (int id in _botPlayerIds)
        {
            if (inScene.Contains(id))
                continue;
            if (MultiplayerNetwork.allPlayers.ContainsKey(id))
                continue;
            toDrop.Add(id);
        }
        foreach (int id in toDrop)
            _botPlayerIds.Remove(id);
    }
    /// <summary>
    /// A missing side falls back to slot parity. The GameManager must be non-null because its model
    /// pools are read directly.
    /// </summary>
    internal static GameObject PickBotPrefab(GameManager gm, MultiplayerTeams.Team team, int slot = 0, int selectionCount = 0)
    {
        if (team != MultiplayerTeams.Team.red && team != MultiplayerTeams.Team.blue)
            team = (slot % 2 == 0) ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;

        PlayerModelPair[] pool = team == MultiplayerTeams.Team.red
            ? gm.RedTeamPlayerModels
            : gm.BlueTeamPlayerModels;
        float[] chances = team == MultiplayerTeams.Team.red
            ? gm.RedTeamModelChances
            : gm.BlueTeamModelChances;

        if (pool == null || pool.Length == 0)
            return null;

        // Distinct model per slot when possible: evenly stride the rolled total across
        // the weighted models (seed scalar only nudges the roll).
        int botPlayerId = ClientBotPlayerIdBase - slot;
        float total = 0f;
        if (chances != null && chances.Length == pool.Length)
        {
            foreach (float w in chances)
                total += w;
        }
        if (chances != null && chances.Length == pool.Length && total > 0f)
        {
            int n = Mathf.Max(1, selectionCount > 0 ? selectionCount : GetTargetBotCount());
            // Same offset on every client for this slot (same seed) so the model is not host-only.
            float jitter = BotNavVariety.ModelPickScalar(ClientBotPlayerIdBase, 0);
            // Strides slots evenly across the weight total. Example with chances [1,1,2], total 4,
            // n 4 and jitter 0: slot 1 rolls 1.5 and picks model 1; slot 3 rolls 3.5 and picks
            // model 2. The jitter uses the constant base id, so every slot shares the same offset.
            float roll = Mathf.Repeat((slot + 0.5f) / n + jitter, 1f) * total;
            for (int i = 0; i < pool.Length; i++)
            {
                // A roll that lands on a model without a gameModel passes on to the next weights;
                // if none match, the seeded fallback below runs.
                if (roll < chances[i] && pool[i].gameModel != null)
                    return pool[i].gameModel;
                roll -= chances[i];
            }
        }

        // Fallback used when the weights are missing, mismatched in length, or sum to zero. It
        // starts at a seeded index and returns the first pool entry with a model.
        int start = BotNavVariety.SeededPick(BotNavVariety.BotSeed(botPlayerId, slot, 151), pool.Length);
        for (int k = 0; k < pool.Length; k++)
        {
            int idx = (start + k) % pool.Length;
            if (pool[idx].gameModel)
                return pool[idx].gameModel;
        }

        return null;
    }
    private static string SanitizeBotNickname(string nick)
    {
        if (string.IsNullOrEmpty(nick))
            return nick;
        // Never keep underscores in bot names.
        return nick.Replace('_', ' ');
    }

    /// <summary>
    /// A slot keeps its stored name for the match. With probability 0.04 a fixed constant is used
    /// without checking for duplicates. Otherwise a random start walks the pool for a name not held
    /// by another slot or a roster bot.
    /// </summary>
    private static string PickNickname(int slot)
    {
        if (_matchBotNickBySlot.TryGetValue(slot, out var fixedSlotNick) && !string.IsNullOrEmpty(fixedSlotNick))
            return SanitizeBotNickname(fixedSlotNick);

        if (Random.value < 0.04f)
        {
            const string kNastyaBot = "Ищю Настю";
            _matchBotNickBySlot[slot] = kNastyaBot;
            return kNastyaBot;
        }

        var taken = new HashSet<string>(_matchBotNickBySlot.Values);
        foreach (var kv in MultiplayerNetwork.allPlayers)
        {
            if (kv.Key >= 0 || kv.Value == null || string.IsNullOrEmpty(kv.Value.NickName))
                continue;
            taken.Add(SanitizeBotNickname(kv.Value.NickName));
        }

        // Empty name list — still guarantee a distinct synthetic nick per slot.
        if (BotNicknames.Length == 0)
        {
            // The generated name uses slot + 1, so slot 0 gets number 1 and names stay distinct
            // per slot.
            string gen = "Бот " + (slot + 1);
            _matchBotNickBySlot[slot] = gen;
            return gen;
        }

        int start = Random.Range(0, BotNicknames.Length);
        for (int k = 0; k < BotNicknames.Length; k++)
        {
            string candidate = SanitizeBotNickname(BotNicknames[(start + k) % BotNicknames.Length]);
            if (!taken.Contains(candidate))
            {
                _matchBotNickBySlot[slot] = candidate;
                return candidate;
            }
        }

        // Rare: more slots filled than distinct rolled names — suffix avoids duplicate scoreboard rows.
        string fallback = SanitizeBotNickname(BotNicknames[start % BotNicknames.Length]) + " " + (slot + 1);
        _matchBotNickBySlot[slot] = fallback;
        return fallback;
    }
    /// <summary>
    /// Placeholder names carrying the client-bot prefixes are replaced with a picked nickname; any
    /// other non-empty name is kept with underscores turned into spaces.
    /// </summary>
    internal static string EnsureBotNickname(int slot, string current)
    {
        if (!string.IsNullOrEmpty(current) &&
            !current.StartsWith("__cli_bot_", System.StringComparison.OrdinalIgnoreCase) &&
            !current.StartsWith("Client Bot", System.StringComparison.OrdinalIgnoreCase) &&
            !current.StartsWith("CL Bot", System.StringComparison.OrdinalIgnoreCase))
            return SanitizeBotNickname(current);
        return PickNickname(slot);
    }
    /// <summary>
    /// Entry point for bots announced over the network. A missing side is resolved and cached per
    /// slot before registration.
    /// </summary>
    public static void RegisterClientBotFromNetwork(int botPlayerId, string nick, string userId, MultiplayerTeams.Team team)
    {
        if (botPlayerId >= 0)
            return;
        int slot = SlotFromBotId(botPlayerId);
        nick = EnsureBotNickname(slot, nick);
        if (team == MultiplayerTeams.Team.none)
            team = ResolveBotTeamForSlot(slot);
        RegisterBotPlayer(botPlayerId, nick, userId, team);
        _botPlayerIds.Add(botPlayerId);
    }

    /// <summary>
    /// Creates the roster entry or renames an existing one, then marks it inactive with the bot
    /// flag and userId. The side is sent over the network only on the master. The entry is also
    /// added to the room's player table and linked to the bot's root object if one exists.
    /// </summary>
    internal static void RegisterBotPlayer(int botPlayerId, string nick, string userId, MultiplayerTeams.Team team)
    {
        nick = SanitizeBotNickname(nick);
        if (!MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out MultiplayerPlayer mp) || mp == null)
        {
            mp = new MultiplayerPlayer(botPlayerId, nick, false);
            MultiplayerNetwork.allPlayers[botPlayerId] = mp;
        }
        else
        {
            mp.NickName = nick;
        }
        mp.IsInactive = true;
        mp.CustomProperties["userId"] = userId;
        mp.CustomProperties["isBot"] = true;
        SetBotPlayerTeam(botPlayerId, team, MultiplayerNetwork.isMasterClient);
        BombBotSync.SetBotAlive(mp, true);
        if (MultiplayerNetwork.room != null)
            MultiplayerNetwork.room.Players[botPlayerId] = mp;

        var go = FindBotRootObject(botPlayerId);
        if (go != null)
            mp.TagObject = go;
        MultiplayerTeams.UpdateTeams();
    }

    public static void CancelAllScheduledRespawns()
    {
        _respawnScheduled.Clear();
    }

    private static void CancelScheduledRespawn(int botPlayerId)
    {
        _respawnScheduled.Remove(botPlayerId);
    }
    /// <summary>
    /// An existing entry keeps its name and only has the bot flag and side refreshed. A missing
    /// entry is created with a picked nickname and a per-slot userId.
    /// </summary>
    public static void EnsureBotSlotRegistered(int slot)
    {
        int botPlayerId = ClientBotPlayerIdBase - slot;
        MultiplayerTeams.Team team = ResolveBotTeamForSlot(slot);

        if (MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var existing) && existing != null)
        {
            existing.CustomProperties["isBot"] = true;
            SetBotPlayerTeam(botPlayerId, team, MultiplayerNetwork.isMasterClient);
            return;
        }
        RegisterBotPlayer(
            botPlayerId,
            PickNickname(slot),
            "__cli_bot_" + slot,
            team);
    }
    private static void UnregisterBotPlayer(int botPlayerId)
    {
        // The slot team cache is cleared too, so a later registration of the slot resolves its
        // side again.
        _assignedSlotTeams.Remove(SlotFromBotId(botPlayerId));
        MultiplayerNetwork.allPlayers.Remove(botPlayerId);
        if (MultiplayerNetwork.room != null)
            MultiplayerNetwork.room.Players.Remove(botPlayerId);
    }

    private static void RefreshSpawnMenuUi()
    {
        // Pruning runs first so the player list and spawn menu show only valid bot slots.
        if (MultiplayerNetwork.inRoom && IsBotsEnabledInRoom())
            PruneStaleBotPlayers(GetTargetBotCount());
        MultiplayerTeams.UpdateTeams();
        try
        {
            if (InGameUI.instance != null)
            {
                InGameUI.instance.OnPlayerListSynced();
                if (InGameUI.instance.TDMSpawnMenu != null &&
                    InGameUI.instance.TDMSpawnMenu.activeInHierarchy)
                {
                    InGameUI.instance.InitializeTDMSpawnMenu();
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[BotNavSync] UI refresh: " + e.Message);
        }
    }
    /// <summary>
    /// Master only, with at most one pending respawn per id. Bomb mode never schedules timed
    /// respawns. The death position is recorded before the coroutine starts on the GameManager.
    /// </summary>
    public static void ScheduleBotRespawn(int botPlayerId, Vector3 deathPosition)
    {
        if (!MultiplayerNetwork.isMasterClient || _respawnScheduled.Contains(botPlayerId))
            return;
        var gm = GameManager.instance;
        if (gm == null)
            return;
        if (gm.IsBombGameModeActive())
            return; // Bomb-mode bots do not respawn on a timer.
        RecordBotDeathPosition(botPlayerId, deathPosition);
        _respawnScheduled.Add(botPlayerId);
        gm.StartCoroutine(RespawnBotAfterDelay(botPlayerId));
    }

    private static IEnumerator RespawnBotAfterDelay(int botPlayerId)
    {
        // The delay is the game's respawn delay plus 2.5 seconds; example: a RespawnDelay of 5
        // gives 7.5, which is also the default when no GameManager exists.
        float delay = 7.5f;
        if (GameManager.instance != null)
            delay = GameManager.instance.RespawnDelay + 2.5f;
        yield return new WaitForSeconds(delay);
        // DestroyBotObject and CancelAllScheduledRespawns remove the id, which makes a pending
        // coroutine quit here without respawning.
        if (!_respawnScheduled.Remove(botPlayerId))
            yield break;
        if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient || !IsBotsEnabledInRoom())
            yield break;
        DestroyBotObject(botPlayerId);
        RespawnClientBot(SlotFromBotId(botPlayerId), botPlayerId);
    }
    /// <summary>
    /// Cancels any pending respawn, destroys every root for the id, clears the roster object link
    /// and drops the id from the registry. The roster entry itself stays.
    /// </summary>
    public static void DestroyBotObject(int botPlayerId)
    {
        CancelScheduledRespawn(botPlayerId);
        var roots = CollectBotRoots(botPlayerId);
        int n = roots.Count;
        for (int i = 0; i < roots.Count; i++)
            DestroyBotGameObject(roots[i]);
        ClientBotController.InvalidatePlayerTransformCache(botPlayerId);
        if (MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var mp))
            mp.TagObject = null;
        _botPlayerIds.Remove(botPlayerId);
        RequestDedupeBotObjects();
        if (n > 0)
            LogDup($"DESTROY id={botPlayerId} roots={n} dupes={GetDuplicateBotModelCount()}");
    }

    private static void RespawnClientBot(int slot, int botPlayerId)
    {
        if (!CanRespawnBotSlotNow(botPlayerId))
            return;
        var gm = GameManager.instance;
        if (gm == null)
            return;
        MultiplayerTeams.Team team = ResolveBotTeamForSlot(slot);
        // Any side other than red, including none, uses the blue spawn key.
        string teamKey = team == MultiplayerTeams.Team.red ? "red" : "blue";

        // A missing roster entry is fully registered. An existing one is refreshed locally, with
        // no network send, and the slot cache is updated.
        if (!MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var _mp) || _mp == null)
        {
            string nickInit = PickNickname(slot);
            RegisterBotPlayer(botPlayerId, nickInit, "__cli_bot_" + slot, team);
        }
        else
        {
            _mp.IsInactive = true;
            _mp.CustomProperties["team"] = (byte)team;
            _mp.CustomProperties["isBot"] = true;
            _assignedSlotTeams[slot] = team;
        }

        // A missing prefab or spawn position aborts the respawn before any old object is
        // destroyed.
        GameObject prefab = PickBotPrefab(gm, team, slot, GetTargetBotCount());
        if (prefab == null)
            return;
        if (!TryResolveBotSpawnPos(gm, teamKey, slot, out Vector3 pos, out Quaternion rot))
            return;
        string nick = MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var _mp2) ? _mp2.NickName : PickNickname(slot);
        string userId = "__cli_bot_" + slot;
        // Leftover roots are cleared just before instantiation so the new object is the only root
        // for this id.
        DestroyBotObject(botPlayerId);

        GameObject botObj = MultiplayerNetwork.InstantiateClientBot(
            prefab.name, pos, rot, botPlayerId, nick, userId, team, 0);
        if (botObj == null)
            return;
        FinalizeBotSpawnPosition(botObj);

        var nv = botObj.GetComponent<NetworkView>();
        if (nv != null && !_botViewIds.Contains(nv.viewID))
            _botViewIds.Add(nv.viewID);
        if (!_botPlayerIds.Contains(botPlayerId))
            _botPlayerIds.Add(botPlayerId);
        RequestDedupeBotObjects();
        LogDup($"RESPAWN slot={slot} id={botPlayerId} view={nv?.viewID} dupes={GetDuplicateBotModelCount()}");
    }
    private static float _nextEnsureAllowedAt;
    /// <summary>
    /// Waits in real time between attempts. Alive bots are counted across all twelve slot ids, and
    /// retrying stops once that count reaches the target, or when the client is no longer master or
    /// bots are off.
    /// </summary>
    public static IEnumerator RetryEnsureBots(int attempts, float intervalSec)
    {
        for (int i = 0; i < attempts; i++)
        {
            yield return new WaitForSecondsRealtime(intervalSec);
            if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient)
                yield break;
            if (!IsBotsEnabledInRoom())
                yield break;
            int target = GetTargetBotCount();
            int alive = 0;
            for (int s = 0; s < 12; s++)
            {
                if (HasAliveBotRoot(ClientBotPlayerIdBase - s))
                    alive++;
            }
            if (alive >= target)
                yield break;
            EnsureBotsSpawned();
        }
    }
    private static float _liveStatsCacheAt;
    private static PlayerStats[] _liveStatsCache = System.Array.Empty<PlayerStats>();

    public static PlayerStats[] GetCachedLivePlayerStats()
    {
        // Scene-wide PlayerStats scans are cached for 1.1 seconds, or 2.4 seconds while bomb bots
        // are active; preview-marker objects are excluded.
        float interval = 1.1f;
        if (IsBombBotsActiveCachedForFrame())
            interval = 2.4f;
        if (Time.unscaledTime - _liveStatsCacheAt < interval && _liveStatsCache != null)
            return _liveStatsCache;

        var found = Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        if (found == null || found.Length == 0)
        {
            _liveStatsCache = System.Array.Empty<PlayerStats>();
        }
        else
        {
            var list = new List<PlayerStats>(found.Length);
            for (int i = 0; i < found.Length; i++)
            {
                var ps = found[i];
                if (ps == null)
                    continue;
                if (ps.GetComponentInParent<DevModEspPreviewMarker>() != null)
                    continue;
                list.Add(ps);
            }
            _liveStatsCache = list.ToArray();
        }
        _liveStatsCacheAt = Time.unscaledTime;
        return _liveStatsCache ?? System.Array.Empty<PlayerStats>();
    }

    public static void InvalidateLivePlayerStatsCache()
    {
        _liveStatsCacheAt = 0f;
    }
    private static int _thinkScheduleFrame = -1;
    private static int _thinkScheduleStagger = 6;

    /// <summary>
    /// Global think staggering keeps bot navmesh/LOS work spread across frames.
    /// Critical idle/assault decisions use a tighter 3x fallback cadence.
    /// </summary>
    public static bool ShouldBotThinkThisFrame(int botPlayerId, bool criticalTask = false)
    {
        // Critical tasks run one frame in three, offset by the id so bots spread across the three
        // phases. Example: id -101 has offset 2 and thinks when frameCount + 2 is divisible by 3.
        if (criticalTask)
        {
            int jitter = Mathf.Abs(botPlayerId) % 3;
            return (Time.frameCount + jitter) % 3 == 0;
        }

        // The modulus is recomputed once per frame. It is 6 normally; in bomb mode it is 12 plus
        // the active controller count, clamped to 14..24.
        if (_thinkScheduleFrame != Time.frameCount)
        {
            _thinkScheduleFrame = Time.frameCount;
            _thinkScheduleStagger = 6;
            if (IsBombBotsActiveCachedForFrame())
            {
                int roster = GetActiveBotControllers().Length;
                // Bomb mode: more active bots => larger modulo => thinner per-frame load.
                _thinkScheduleStagger = Mathf.Clamp(12 + roster, 14, 24);
            }
        }
        // Example: 5 bomb controllers give a modulus of 17. Bot -103 has offset 103 % 17 = 1 and
        // thinks when frameCount + 1 is divisible by 17.
        int pidx = Mathf.Abs(botPlayerId) % _thinkScheduleStagger;
        return (Time.frameCount + pidx) % _thinkScheduleStagger == 0;
    }

    /// <summary>
    /// Bot nickname pool.
    /// </summary>
    private static readonly string[] BotNicknames =
    {
        "Сигма на миде", "Окак с AWP", "База с района", "Чиназес тактик", "Скибиди раш",
        "Делулу с флешкой", "Пикми на пленте", "Тюбик на дефе", "Масик с диглом", "Вайбовый кемпер",
        "Имба без прицела", "Рил не бот", "Кринжовый клатч", "Жиза на эко", "Харош стрелок",
        "Скуф на фуллбай", "Нейрослопер", "Бриллиантовый фраг", "Три селфи до MVP", "Абоба тактик",
        "Борщевой раш", "Пельмень sigma", "Котлетный клатч", "Самоварный смок", "Шаурма на миде",
        "Сосиска с AWP", "Пон на дефьюзе", "Легенда катки", "Режим чилла", "Батя сказал рашить",
        "Гигачад с гранатой", "Один патрон база", "Не вывожу эко", "Нормально же стоял",
        "Кто нажал плент", "Зашёл за хлебом", "Фулл фокус ноль киллов",
        "Микро на картошке", "Вылетел из катки", "Где моя тимка", "Пиксельный сигма",
        "Кринж но попал", "Дефаю на расслабоне", "Слишком имбовый", "Пацанский вайб", "Опа флешка",
        "Залетел случайно",
        "Стою на опыте", "Бро на лоу хп", "Тот самый тиммейт", "Ищю Настю"
    };
}
