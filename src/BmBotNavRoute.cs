/*
 * Turns map data (team spawns, bomb zones and patrol routes) into NavMesh points that bomb-mode
 * bots can walk to. EnsureFresh feeds every site query from a cached, sorted list of BombZone
 * objects, and rescans the scene when that list is older than five seconds. SnapNav and its
 * clearance push are the common last step for most returned points. A single shared NavMeshPath
 * receives every path calculation, so each result must be read before the next query. Red bots get
 * per-round zone indexes and destinations, kept in two dictionaries keyed by bot player id and
 * seeded with a per-round salt, so picks stay stable within a round and change between rounds.
 * ApplyRoutedGoal post-processes red plant goals: it swaps far goals near spawn for spawn-exit
 * waypoints, follows the patrol graph and then adds a per-bot offset.
 */
using System;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// NavMesh path probing for bomb-map bots. Shared by patrol and plant tactics.
/// </summary>
public static class BmBotNavRoute
{
    /// <summary>
    /// Created on first use through ScratchPath. Every path calculation in the class writes into
    /// this one object, so a caller must read corners and status before any other query runs.
    /// </summary>
    private static NavMeshPath _scratchPath;
    private static NavMeshPath ScratchPath => _scratchPath ??= new NavMeshPath();
    /// <summary>
    /// Unscaled time of the last zone scan. EnsureFresh rescans once this is more than five seconds
    /// old.
    /// </summary>
    private static float _lastRefresh;
    /// <summary>
    /// After Refresh this holds the non-null zones, A-type first and then by world x. The zone
    /// indexes stored in _botPlantZoneIndex point into this list.
    /// </summary>
    private static readonly List<BombZone> _plantZones = new List<BombZone>();
    /// <summary>
    /// Parallel with _zoneGoalPathLengths. During one TryFindReachableZoneGoal call it holds up to
    /// four distinct candidate goals, sorted by ascending path length.
    /// </summary>
    private static readonly List<Vector3> _zoneGoalScratch = new List<Vector3>(16);
    private static readonly List<float> _zoneGoalPathLengths = new List<float>(16);
    /// <summary>
    /// -1 means no override is set, so CurrentRound reads the BombManager round instead.
    /// </summary>
    private static int _serverRoundOverride = -1;
    /// <summary>
    /// Added to every RouteSeed so that seeded picks differ from round to round.
    /// ClearPlantZoneAssignments resets it to zero.
    /// </summary>
    private static int _roundRouteSalt;
    private static bool _zonesProbed;
    private static bool _mapHasBombZones;
    /// <summary>
    /// int.MinValue marks "not resolved yet". NavAgentTypeId fills it once and then keeps returning
    /// the cached id.
    /// </summary>
    private static int _navAgentTypeId = int.MinValue;

    /// <summary>
    /// Makes the next EnsureFresh call rescan the scene. The bot assignment dictionaries and the
    /// cached agent type id are not touched here.
    /// </summary>
    public static void Invalidate()
    {
        _zonesProbed = false;
        _mapHasBombZones = false;
        _plantZones.Clear();
        _lastRefresh = 0f;
    }

    /// <summary>Nav agent type id; prefers the "Humanoid" agent settings.</summary>
    private static int NavAgentTypeId()
    {
        // After the first call the resolved id is reused without reading the NavMesh settings
        // again.
        if (_navAgentTypeId != int.MinValue)
            return _navAgentTypeId;

        int n = NavMesh.GetSettingsCount();
        // If no agent type is named Humanoid, the first registered type is used; if no settings
        // exist at all, the id is 0.
        int fallback = n > 0 ? NavMesh.GetSettingsByIndex(0).agentTypeID : 0;
        for (int i = 0; i < n; i++)
        {
            int id = NavMesh.GetSettingsByIndex(i).agentTypeID;
            string name = NavMesh.GetSettingsNameFromID(id);
            // The name match ignores case, and the first match wins.
            if (!string.IsNullOrEmpty(name) && string.Equals(name, "Humanoid", StringComparison.OrdinalIgnoreCase))
            {
                fallback = id;
                break;
            }
        }

        _navAgentTypeId = fallback;
        return _navAgentTypeId;
    }

    /// <summary>
    /// Every sample and path query uses this filter, so they all agree on one agent type; all areas
    /// are allowed.
    /// </summary>
    private static NavMeshQueryFilter NavFilterAllAreas()
    {
        return new NavMeshQueryFilter
        {
            agentTypeID = NavAgentTypeId(),
            areaMask = NavMesh.AllAreas
        };
    }

    private static float NavAgentRadius()
    {
        var s = NavMesh.GetSettingsByID(NavAgentTypeId());
        // A radius at or below 0.01 falls back to 0.5 m. Both the clearance target and the
        // re-sample radius derive from this value.
        return s.agentRadius > 0.01f ? s.agentRadius : 0.5f;
    }

    /// <summary>Push near-wall samples inward.</summary>
    private static Vector3 SnapNavWithClearance(Vector3 pos)
    {
        // If no edge is found there is nothing to push away from, so the input point is returned
        // unchanged.
        if (!NavMesh.FindClosestEdge(pos, out NavMeshHit edge, NavFilterAllAreas()))
            return pos;

        // The target clearance is 60% of the agent radius; a radius of 0.5 gives 0.3 m. Points
        // already at least that far from the edge are kept.
        float need = NavAgentRadius() * 0.6f;
        if (edge.distance >= need)
            return pos;

        Vector3 push = edge.normal;
        push.y = 0f;
        // A steep edge normal flattens to almost nothing once y is zeroed and gives no usable
        // sideways direction.
        if (push.sqrMagnitude < 0.01f)
            return pos;
        push.Normalize();

        // The point moves just past the needed clearance. With need 0.3 and an edge 0.1 m away, it
        // moves 0.3 - 0.1 + 0.08 = 0.28 m along the flattened normal.
        Vector3 target = pos + push * (need - edge.distance + 0.08f);
        // The pushed point is sampled again so it lies on the NavMesh, searching within 2.5 agent
        // radii. If that sample fails, the unpushed point is kept.
        if (NavMesh.SamplePosition(target, out NavMeshHit snapped, NavAgentRadius() * 2.5f, NavFilterAllAreas()))
            return snapped.position;

        return pos;
    }

    /// <summary>
    /// Rebuilds the zone list from every BombZone in the scene, inactive ones included, and stamps
    /// it as fresh.
    /// </summary>
    public static void Refresh()
    {
        _plantZones.Clear();
        foreach (var z in UnityEngine.Object.FindObjectsByType<BombZone>(
                     FindObjectsInactive.Include,
                     FindObjectsSortMode.None))
        {
            if (z != null)
                _plantZones.Add(z);
        }

        // A-type zones sort first and ties order by world x. This keeps indexes and site-letter
        // lists repeatable between scans of the same scene.
        _plantZones.Sort((a, b) =>
        {
            int ra = a != null && a.zoneType == BombZone.ZoneType.A ? 0 : 1;
            int rb = b != null && b.zoneType == BombZone.ZoneType.A ? 0 : 1;
            if (ra != rb)
                return ra.CompareTo(rb);
            return a.transform.position.x.CompareTo(b.transform.position.x);
        });
        _zonesProbed = true;
        _mapHasBombZones = _plantZones.Count > 0;
        _lastRefresh = Time.unscaledTime;
    }

    /// <summary>Site index for a bot slot; multi-site maps spread slots across zones.</summary>
    public static int SiteIndexForSlot(int slot)
    {
        // With zero or one zone every slot maps to index 0.
        EnsureFresh();
        if (_plantZones.Count <= 1)
            return 0;
        // Abs keeps negative slots in range: slot -5 with two zones gives index 1.
        return Mathf.Abs(slot) % _plantZones.Count;
    }

    private static void EnsureFresh()
    {
        // Rescans when the list was never filled, or was invalidated, or is older than five
        // seconds of unscaled time.
        if (!_zonesProbed || Time.unscaledTime - _lastRefresh > 5f)
            Refresh();
    }

    /// <summary>
    /// World point inside opposite team's spawn volume.
    /// </summary>
    public static bool TryGetEnemySpawnPoint(MultiplayerTeams.Team myTeam, int slot, out Vector3 point)
    {
        point = Vector3.zero;
        // Any team other than red is treated as blue, so its enemy is red.
        string enemyTeamId = myTeam == MultiplayerTeams.Team.red ? "blue" : "red";
        if (!BmMapZoneRegistry.TryGetTeamSpawnForSlot(enemyTeamId, slot, out point, out _))
            return false;

        // The registry point is replaced by its NavMesh snap. If it cannot be snapped the method
        // fails and the point is zero.
        return SnapNav(point, out point);
    }

    public static bool TryGetOwnSpawnPoint(MultiplayerTeams.Team team, int slot, out Vector3 point)
    {
        point = Vector3.zero;
        // Only red and blue map to registry team ids; any other team makes the lookup fail.
        string teamId = team == MultiplayerTeams.Team.blue ? "blue"
            : team == MultiplayerTeams.Team.red ? "red"
            : "";
        if (string.IsNullOrEmpty(teamId))
            return false;

        if (!BmMapZoneRegistry.TryGetTeamSpawnForSlot(teamId, slot, out point, out _))
            return false;

        return SnapNav(point, out point);
    }

    /// <summary>Rush target: the enemy spawn point.</summary>
    public static bool TryGetWarmupRushWaypoint(Vector3 from, MultiplayerTeams.Team myTeam, int slot, out Vector3 point)
    {
        // Returns the enemy spawn point for this slot, snapped to the NavMesh.
        return TryGetEnemySpawnPoint(myTeam, slot, out point);
    }

    private static bool IsUsableNavPath(NavMeshPath path)
    {
        // A path needs a start and at least one more corner. Both complete and partial paths count
        // as usable.
        if (path?.corners == null || path.corners.Length < 2)
            return false;
        return path.status == NavMeshPathStatus.PathComplete
               || path.status == NavMeshPathStatus.PathPartial;
    }

    public static bool IsNearOwnSpawn(Vector3 worldPos, MultiplayerTeams.Team team, int slot, float radius = 16f)
    {
        if (!TryGetOwnSpawnPoint(team, slot, out var spawn))
            return false;
        // Compares squared distances, so the default radius of 16 m is checked as 256.
        return (worldPos - spawn).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Advance along the current map path toward goal. Partial paths fall back to their last corner.
    /// </summary>
    private static bool TryGetPathProgressPoint(Vector3 from, Vector3 goal, float minProgress, out Vector3 point)
    {
        point = Vector3.zero;
        // A start point that cannot be snapped is used as given, but a goal that cannot be snapped
        // fails the query.
        if (!SnapNav(from, out Vector3 snappedFrom))
            snappedFrom = from;
        if (!SnapNav(goal, out var snappedGoal))
            return false;

        NavMeshPath path = ScratchPath;
        if (!NavMesh.CalculatePath(snappedFrom, snappedGoal, NavFilterAllAreas(), path) || !IsUsableNavPath(path))
            return false;

        // For a complete path the fallback is the goal itself; for a partial path it is the last
        // corner the path reached.
        Vector3 fallback = path.status == NavMeshPathStatus.PathComplete ? snappedGoal : path.corners[path.corners.Length - 1];
        point = PickPathProgressCorner(snappedFrom, path, minProgress, fallback);
        // The chosen corner is snapped again, so it also gets the clearance push.
        return SnapNav(point, out point);
    }

    /// <summary>
    /// Starts with corner 1 as the choice, then looks for the corner farthest from 'from' in a
    /// straight line among later corners that are at least minProgress away.
    /// </summary>
    private static Vector3 PickPathProgressCorner(Vector3 from, NavMeshPath path, float minProgress, Vector3 fallback)
    {
        if (path?.corners == null || path.corners.Length < 2)
            return fallback;

        Vector3 chosen = path.corners[1];
        float bestDist = (from - chosen).sqrMagnitude;
        float minDist = minProgress * minProgress;

        // Example with minProgress 2 and corners at x = 0, 1, 3, 5: corner 1 gives 1; corner 2
        // gives 9, which clears 4 and is chosen; corner 3 gives 25 and replaces it, so x = 5 is
        // returned.
        for (int i = 2; i < path.corners.Length; i++)
        {
            Vector3 corner = path.corners[i];
            float d = (from - corner).sqrMagnitude;
            // Corners closer than minProgress are skipped. A minProgress of zero disables this
            // filter.
            if (minProgress > 0f && d < minDist)
                continue;
            if (d > bestDist)
            {
                bestDist = d;
                chosen = corner;
            }
        }

        // Reached only when no later corner cleared minProgress and corner 1 itself is closer than
        // minProgress.
        if (minProgress > 0f && bestDist < minDist)
        {
            float nearDist = minProgress * 0.65f;
            if (path.corners.Length > 2)
            {
                Vector3 lastCorner = path.corners[path.corners.Length - 1];
                // If the whole path ends within 65% of minProgress of the start, corner 2 is
                // returned so the bot still moves a little.
                if ((from - lastCorner).sqrMagnitude < nearDist * nearDist)
                    return path.corners[Mathf.Min(2, path.corners.Length - 1)];
            }

            // Otherwise corner 1 is kept when it is more than 0.35 m away; if it is closer, the
            // fallback target is returned.
            if (bestDist > 0.35f * 0.35f)
                return chosen;
            return fallback;
        }

        return chosen;
    }

    /// <summary>Public wrapper for rush/retake/roam goal shaping.</summary>
    public static bool TryGetNavReachPoint(Vector3 from, Vector3 goal, int slot, out Vector3 point)
        => TryGetPathProgressPoint(from, goal, 2f, out point);

    /// <summary>Entry point of the plant zone picked for this slot.</summary>
    public static bool TryGetPlantSitePoint(Vector3 from, int slot, out Vector3 point, out char siteLetter)
    {
        EnsureFresh();
        point = Vector3.zero;
        siteLetter = 'A';
        if (_plantZones.Count == 0)
            return false;

        // Slots spread over the zones by modulo. An outward distance of 0.6 m places the entry
        // point past the zone edge.
        int idx = SiteIndexForSlot(slot);
        return TryGetZoneEntryPoint(_plantZones[idx], from, slot, outward: 0.6f, out point, out siteLetter);
    }

    /// <summary>
    /// One defend spot per site, chosen by slot.
    /// </summary>
    public static bool TryGetDefendSiteForSlot(int slot, out Vector3 point)
    {
        EnsureFresh();
        point = Vector3.zero;
        if (_plantZones.Count == 0)
            return false;

        // The zone index is the slot modulo the zone count. This overload passes a zero 'from', so
        // the approach-waypoint step of TryGetZoneEntryPoint is skipped.
        int idx = slot % _plantZones.Count;
        return TryGetZoneEntryPoint(_plantZones[idx], slot, outward: 0.6f, out point, out _);
    }

    /// <summary>Which plant site letter contains this world position (or nearest site).</summary>
    public static char GetSiteLetterAt(Vector3 worldPos)
    {
        EnsureFresh();
        // Containment is tested in list order, so an A-type zone wins where an A zone and a B zone
        // overlap.
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z != null && z.IsInZone(worldPos))
                return z.zoneType == BombZone.ZoneType.A ? 'A' : 'B';
        }

        // Outside every zone, the zone whose transform position is nearest decides the letter. If
        // no zone is usable the answer stays 'A'.
        if (_plantZones.Count > 0)
        {
            float best = float.MaxValue;
            char bestLetter = 'A';
            for (int i = 0; i < _plantZones.Count; i++)
            {
                BombZone z = _plantZones[i];
                if (z == null) continue;
                float d = (z.transform.position - worldPos).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    bestLetter = z.zoneType == BombZone.ZoneType.A ? 'A' : 'B';
                }
            }

            return bestLetter;
        }

        return 'A';
    }

    /// <summary>Armed bomb approach: NavMesh point within reach of the bomb.</summary>
    public static bool TryGetBombApproachPoint(Vector3 bombPos, int slot, out Vector3 point)
        => TryGetBombApproachPoint(bombPos, 0, slot, out point);

    /// <summary>
    /// Passes a zero start and turns the reachability check off, so the start is never used.
    /// </summary>
    public static bool TryGetBombApproachPoint(Vector3 bombPos, int botPlayerId, int slot, out Vector3 point)
        => TryGetBombApproachPoint(bombPos, botPlayerId, slot, Vector3.zero, requireReachablePath: false, out point);

    /// <summary>
    /// With a start position, every candidate also needs a complete NavMesh path from that start.
    /// </summary>
    public static bool TryGetBombApproachPoint(Vector3 bombPos, int botPlayerId, int slot, Vector3 from, out Vector3 point)
        => TryGetBombApproachPoint(bombPos, botPlayerId, slot, from, requireReachablePath: true, out point);

    private static bool TryGetBombApproachPoint(
        Vector3 bombPos,
        int botPlayerId,
        int slot,
        Vector3 from,
        bool requireReachablePath,
        out Vector3 point)
    {
        point = bombPos;
        // A bomb position at the world origin is treated as no bomb, and the call fails.
        if (bombPos.sqrMagnitude < 0.01f)
            return false;

        // A non-zero bot id replaces the slot with BotNavVariety's effective slot, so bots that
        // share a slot can end up on different sides.
        int s = botPlayerId != 0 ? BotNavVariety.EffectiveSlot(botPlayerId, slot, 2) : slot;
        EnsureFresh();
        // 4.84 is 2.2 squared. A candidate whose snap lands more than 2.2 m from the bomb is
        // rejected.
        float maxDroppedSq = 4.84f;
        // The starting heading depends on the slot. s = 10 gives ring 2, so yaws 90, 135 and so on
        // up to 405 (that is, 45) degrees are tried in turn; s = -3 gives ring 3.
        int ring = Mathf.Abs(s % 8);
        for (int o = 0; o < 8; o++)
        {
            float yaw = (ring + o) * 45f;
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Each candidate starts 1.1 m from the bomb before it is snapped to the NavMesh.
            if (!SnapNav(bombPos + dir * 1.1f, out Vector3 cand))
                continue;
            if ((cand - bombPos).sqrMagnitude > maxDroppedSq)
                continue;
            if (requireReachablePath && !HasCompletePath(from, cand))
                continue;
            point = cand;
            return true;
        }

        // Second pass, used only when no ring point passed. It tries the 1.4 m outward approach
        // points of zones that contain the bomb, under the same distance and path rules.
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null || !z.IsInZone(bombPos))
                continue;
            if (!z.TryGetApproachPoint(s, outward: 1.4f, out Vector3 z1))
                continue;
            if (!SnapNav(z1, out Vector3 z2))
                continue;
            if ((z2 - bombPos).sqrMagnitude > maxDroppedSq)
                continue;
            if (requireReachablePath && !HasCompletePath(from, z2))
                continue;
            point = z2;
            return true;
        }

        // On failure the point still holds the bomb position, so a caller that ignores the result
        // gets the bomb itself.
        point = bombPos;
        return false;
    }

    /// <summary>Stand point covering the bomb (zone cover point, or a fixed offset).</summary>
    public static bool TryGetBombCoverPoint(Vector3 bombPos, int slot, out Vector3 point)
        => TryGetBombCoverPoint(bombPos, 0, slot, out point);

    public static bool TryGetBombCoverPoint(Vector3 bombPos, int botPlayerId, int slot, out Vector3 point)
    {
        point = bombPos;
        // Uses a different variety argument (4) than the approach point, so cover and approach
        // spreads differ.
        int s = botPlayerId != 0 ? BotNavVariety.EffectiveSlot(botPlayerId, slot, 4) : slot;
        EnsureFresh();
        // The zone's own cover point is preferred, but only for zones that contain the bomb.
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null || !z.IsInZone(bombPos))
                continue;
            if (!z.TryGetCoverPoint(s, out Vector3 cover))
                continue;
            if (SnapNav(cover, out point))
                return true;
        }

        // The fallback stands 4 m from the bomb on a heading set by the slot: s = 1 gives 1 * 73 +
        // 180 = 253 degrees.
        point = bombPos + Quaternion.Euler(0f, s * 73f + 180f, 0f) * Vector3.forward * 4f;
        return SnapNav(point, out point);
    }

    /// <summary>Rally for planted site: approach for defuse, cover for hold.</summary>
    public static bool TryGetPlantedSiteRallyPoint(Vector3 bombPos, int slot, bool forDefuse, out Vector3 point)
    {
        // The defuse rally uses the approach point without a start check; the hold rally uses a
        // cover point.
        if (forDefuse)
            return TryGetBombApproachPoint(bombPos, slot, out point);
        return TryGetBombCoverPoint(bombPos, slot, out point);
    }

    /// <summary>Pick plant site with shortest NavMesh path from current position.</summary>
    public static bool TryGetNearestPlantSite(Vector3 from, out Vector3 point, out char siteLetter)
    {
        EnsureFresh();
        point = Vector3.zero;
        siteLetter = 'A';
        if (_plantZones.Count == 0)
            return false;

        float bestLen = float.MaxValue;
        BombZone best = null;

        // Each zone's entry point is computed with slot 0 and an outward distance of 0.5. Partial
        // paths are measured too, because only the corner count is checked.
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (!TryGetZoneEntryPoint(z, from, 0, 0.5f, out Vector3 goal, out char letter))
                continue;
            if (!SnapNav(from, out Vector3 f))
                f = from;
            if (!SnapNav(goal, out Vector3 g))
                g = goal;
            // PathLength reads the shared path before the next zone overwrites it.
            NavMeshPath path = ScratchPath;
            if (!NavMesh.CalculatePath(f, g, NavFilterAllAreas(), path) || path.corners == null || path.corners.Length < 2)
                continue;

            float len = PathLength(path);
            if (len < bestLen)
            {
                bestLen = len;
                best = z;
            }
        }

        // The entry point is computed again for the winning zone, because the loop keeps only the
        // zone and not its goal.
        if (best != null)
            return TryGetZoneEntryPoint(best, from, 0, 0.5f, out point, out siteLetter);

        // If no zone produced a path, the zone nearest in a straight line is used instead.
        float bestSq = float.MaxValue;
        BombZone nearest = null;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null) continue;
            float sq = (z.transform.position - from).sqrMagnitude;
            if (sq < bestSq)
            {
                bestSq = sq;
                nearest = z;
            }
        }

        if (nearest == null)
            return false;
        return TryGetZoneEntryPoint(nearest, from, 0, 0.5f, out point, out siteLetter);
    }

    /// <summary>Site stand point for a slot.</summary>
    public static bool TryGetPlantStandPoint(int slot, out Vector3 point)
    {
        EnsureFresh();
        point = Vector3.zero;
        if (_plantZones.Count == 0)
            return false;
        // The zone comes from the slot alone and ignores any per-bot round assignment.
        return TryGetPlantStandPoint(_plantZones[SiteIndexForSlot(slot)], slot, out point);
    }

    /// <summary>Per-bot site stand using the bot's round zone assignment.</summary>
    public static bool TryGetPlantStandPointForBot(int botPlayerId, int slot, out Vector3 point)
    {
        EnsureFresh();
        point = Vector3.zero;
        if (_plantZones.Count == 0)
            return false;
        // Uses the zone index stored by AssignPlantZonesForBots when there is one, otherwise a
        // pick derived from the round tactic.
        int idx = PlantZoneIndexForRoundTactic(botPlayerId, slot);
        if (idx < 0 || idx >= _plantZones.Count)
            return false;
        return TryGetPlantStandPoint(_plantZones[idx], slot, out point);
    }

    private static bool TryGetPlantStandPoint(BombZone zone, int slot, out Vector3 point)
    {
        point = Vector3.zero;
        if (zone == null)
            return false;

        // The large multiplier spreads neighbouring slots into widely different seeds for the
        // zone's random nav point.
        int variedSeed = slot * 486187739 + 17;
        if (zone.TryGetRandomNavPoint(variedSeed, out point))
            return true;

        Vector3 center = zone.transform.position;
        Vector3 half = zone.EffectiveZoneSize * 0.5f;
        // The fallback offset stays within 35% of the half extents, measured in the zone's local
        // frame. Slot 0 gives ox = 0 and oz = 0.35 * half.z.
        float ox = Mathf.Sin(slot * 1.31f) * half.x * 0.35f;
        float oz = Mathf.Cos(slot * 1.71f) * half.z * 0.35f;
        Vector3 raw = center + zone.transform.rotation * new Vector3(ox, 0f, oz);
        // The point must be inside the zone both before and after snapping, because the snap can
        // slide it out.
        if (zone.IsInZone(raw) && SnapNav(raw, out point) && zone.IsInZone(point))
            return true;

        // The last try is a boundary point with no start position and an inset of 0.35.
        if (zone.TryGetBoundaryNavPoint(Vector3.zero, slot, 0.35f, out point))
            return true;

        return false;
    }

    /// <summary>
    /// Same as TryGetRandomPlantGoalForBot, including its destination caching and goal routing.
    /// </summary>
    public static bool TryGetNavPlantGoalForBot(Vector3 from, int botPlayerId, int slot, out Vector3 point, out char siteLetter)
        => TryGetRandomPlantGoalForBot(from, botPlayerId, slot, out point, out siteLetter);

    /// <summary>
    /// Spawn exit waypoint for patrol/roam toward the bot's site goal.
    /// </summary>
    public static bool TryGetSpawnExitWaypointForBot(
        MultiplayerTeams.Team team,
        int botPlayerId,
        int slot,
        Vector3 from,
        out Vector3 point)
    {
        point = Vector3.zero;
        // A zero start means the position is unknown, so the bot's own spawn stands in for it when
        // one exists.
        if (from.sqrMagnitude < 0.01f && TryGetOwnSpawnPoint(team, slot, out Vector3 spawnFrom))
            from = spawnFrom;

        Vector3 finalGoal = Vector3.zero;
        // Red goal order: the assigned plant destination, then a plant site point from the current
        // position, then one from spawn.
        if (team == MultiplayerTeams.Team.red)
        {
            if (!TryGetAssignedPlantDestination(botPlayerId, out finalGoal))
            {
                if (!TryGetPlantSitePoint(from, slot, out finalGoal, out _)
                    && TryGetOwnSpawnPoint(team, slot, out Vector3 spawnTo))
                    TryGetPlantSitePoint(spawnTo, slot, out finalGoal, out _);
            }
        }
        else
        {
            // Blue takes its patrol point, with the same plant-site fallbacks as red.
            if (!TryGetPatrolPointForBot(botPlayerId, slot, out finalGoal))
            {
                if (!TryGetPlantSitePoint(from, slot, out finalGoal, out _)
                    && TryGetOwnSpawnPoint(team, slot, out Vector3 spawnTo))
                    TryGetPlantSitePoint(spawnTo, slot, out finalGoal, out _);
            }
        }

        // If no goal was found, the bot heads for the enemy spawn instead.
        if (finalGoal.sqrMagnitude < 0.01f)
        {
            TryGetWarmupRushWaypoint(from, team, slot, out finalGoal);
        }
        else if (team == MultiplayerTeams.Team.red)
        {
            // Follow the site's bot approach waypoints from spawn.
            EnsureFresh();
            // For red with a goal, the first zone in list order that gives a snappable approach
            // waypoint replaces the goal, whichever zone the bot was assigned.
            for (int i = 0; i < _plantZones.Count; i++)
            {
                BombZone z = _plantZones[i];
                if (z == null || !z.HasBotApproachWaypoints)
                    continue;
                if (!z.TryGetBotApproachWaypoint(from, slot, out Vector3 wp))
                    continue;
                if (!SnapNav(wp, out Vector3 snapped))
                    continue;
                finalGoal = snapped;
                break;
            }
        }

        // The chosen goal only steers the waypoint search; the point returned is the next leg, not
        // the goal itself.
        return TryGetSpawnExitWaypointForBot(team, botPlayerId, slot, from, finalGoal, out point);
    }
    /// <summary>
    /// Returns the first red bot in the cached controller array whose movement reports that it
    /// carries the bomb, or null if there is none.
    /// </summary>
    private static ClientBotController FindRedCarrierBot()
    {
        ClientBotController[] bots = BombBotBrain.GetBotControllersCachedPublic();
        if (bots == null)
            return null;
        for (int i = 0; i < bots.Length; i++)
        {
            ClientBotController b = bots[i];
            if (b == null || b.BotTeam != MultiplayerTeams.Team.red || b.Movement == null)
                continue;
            if (b.Movement.hasBomb)
                return b;
        }
        return null;
    }
    /// <summary>
    /// Red teammates follow the bomb carrier's site when a carrier exists; otherwise each bot uses
    /// its own plant goal.
    /// </summary>
    public static bool TryGetTeamPlantGoalForBot(Vector3 from, int botPlayerId, int slot, out Vector3 point, out char siteLetter)
    {
        point = Vector3.zero;
        siteLetter = 'A';
        ClientBotController carrier = FindRedCarrierBot();
        if (carrier != null)
        {
            // The stand point is taken for the carrier's id and slot, so teammates converge on the
            // carrier's site.
            int cs = BotNavSync.SlotFromBotId(carrier.BotPlayerId);
            if (TryGetPlantStandPointForBot(carrier.BotPlayerId, cs, out point))
            {
                siteLetter = GetSiteLetterAt(point);
                // The stand point becomes a path-progress point from this bot's position. If that
                // fails, the raw stand point is snapped instead.
                if (TryGetNavReachPoint(from, point, slot, out Vector3 reach))
                {
                    point = reach;
                    return true;
                }

                if (SnapNav(point, out point))
                    return true;
            }

            // If no stand point was found, the bot moves toward the carrier's body and takes the
            // letter of the site there.
            if (TryGetNavReachPoint(from, carrier.transform.position, slot, out Vector3 near))
            {
                point = near;
                siteLetter = GetSiteLetterAt(carrier.transform.position);
                return true;
            }
        }

        // Without a carrier, or when both carrier routes fail, the bot's own plant goal is used.
        return TryGetNavPlantGoalForBot(from, botPlayerId, slot, out point, out siteLetter);
    }

    public static bool TryGetSpawnExitWaypointForBot(
        MultiplayerTeams.Team team,
        int botPlayerId,
        int slot,
        out Vector3 point)
    {
        point = Vector3.zero;
        // Fails when this team has no spawn point for the slot; otherwise routes from that spawn.
        if (!TryGetOwnSpawnPoint(team, slot, out Vector3 from))
            return false;
        return TryGetSpawnExitWaypointForBot(team, botPlayerId, slot, from, out point);
    }

    /// <summary>From spawn gate: follow the patrol waypoint graph toward finalGoal.</summary>
    public static bool TryGetSpawnExitWaypointForBot(
        MultiplayerTeams.Team team,
        int botPlayerId,
        int slot,
        Vector3 from,
        Vector3 finalGoal,
        out Vector3 point)
    {
        point = Vector3.zero;
        // Without a spawn, a non-zero start stands in for it.
        if (!TryGetOwnSpawnPoint(team, slot, out Vector3 spawn))
            spawn = from.sqrMagnitude > 0.01f ? from : Vector3.zero;
        if (from.sqrMagnitude < 0.01f)
            from = spawn;

        // First choice is a patrol-graph leg toward the goal. The cascade below tries
        // progressively looser options and ends with a rush to the enemy spawn.
        if (finalGoal.sqrMagnitude > 0.01f
            && BotPatrolRoute.TryGetNextPointToward(team, botPlayerId, slot, from, finalGoal, out var leg)
            && leg.sqrMagnitude > 0.01f)
        {
            // 1.44 is 1.2 squared. Legs closer than 1.2 m would barely move the bot, so they are
            // skipped.
            if ((from - leg).sqrMagnitude >= 1.44f)
            {
                point = leg;
                return true;
            }
        }

        // Next is the plain next patrol point, ignoring the goal, under the same 1.2 m minimum.
        if (BotPatrolRoute.TryGetNextPoint(team, botPlayerId, slot, from, out var next) && next.sqrMagnitude > 0.01f)
        {
            if ((from - next).sqrMagnitude >= 1.44f)
            {
                point = next;
                return true;
            }
        }

        // Next is a path corner at least 3.5 m along the route toward the goal, kept only when it
        // lies 1 m or more away.
        if (finalGoal.sqrMagnitude > 0.01f
            && TryGetPathProgressPoint(from, finalGoal, minProgress: 3.5f, out point)
            && point.sqrMagnitude > 0.01f)
        {
            if ((from - point).sqrMagnitude >= 1f)
                return true;
        }

        // Red bots with an assigned destination try a shorter 2 m progress point toward it, with
        // no distance check.
        if (team == MultiplayerTeams.Team.red
            && TryGetAssignedPlantDestination(botPlayerId, out Vector3 assigned)
            && TryGetPathProgressPoint(from, assigned, minProgress: 2f, out point))
            return true;

        // Last progress try: a 2 m progress point toward the goal, accepted only when it lies at
        // least 0.5 m away (0.25 = 0.5 squared).
        if (finalGoal.sqrMagnitude > 0.01f
            && TryGetPathProgressPoint(from, finalGoal, minProgress: 2f, out point))
        {
            // A zero point counts as a failure here, and the remaining fallback is not tried.
            if (point.sqrMagnitude > 0.01f)
                return (from - point).sqrMagnitude >= 0.25f;
            return false;
        }

        // Every waypoint option failed, so the result is the enemy spawn point.
        return TryGetWarmupRushWaypoint(from, team, slot, out point);
    }

    public static bool TrySnapReachable(Vector3 from, Vector3 raw, out Vector3 snapped)
    {
        snapped = Vector3.zero;
        if (!SnapNav(raw, out snapped))
            return false;
        // The raw point must snap and also have a complete path, or a partial path ending near it.
        return HasReachablePath(from, snapped, out _);
    }

    /// <summary>
    /// 'endpoint' starts as the unsnapped target and changes only when a partial path is accepted.
    /// </summary>
    private static bool HasReachablePath(Vector3 from, Vector3 to, out Vector3 endpoint)
    {
        endpoint = to;
        if (!SnapNav(from, out Vector3 f))
            f = from;
        if (!SnapNav(to, out Vector3 t))
            return false;

        NavMeshPath path = ScratchPath;
        if (!NavMesh.CalculatePath(f, t, NavFilterAllAreas(), path) || !IsUsableNavPath(path))
            return false;

        if (path.status == NavMeshPathStatus.PathComplete)
            return true;

        // A partial path is accepted when it ends within 14 m of the snapped target (196 = 14
        // squared). The endpoint then holds that end corner.
        endpoint = path.corners[path.corners.Length - 1];
        return (endpoint - t).sqrMagnitude <= 196f;
    }

    private static bool HasCompletePath(Vector3 from, Vector3 to)
    {
        // Relies on HasReachablePath leaving its path in the shared ScratchPath, so the status can
        // be read here without a second calculation.
        return HasReachablePath(from, to, out _)
               && ScratchPath.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Sample the zone interior for NavMesh-reachable goals from 'from' and pick one of the shortest.
    /// </summary>
    private static bool TryFindReachableZoneGoal(Vector3 from, BombZone zone, int seed, out Vector3 goal)
    {
        goal = Vector3.zero;
        if (zone == null)
            return false;

        if (!SnapNav(from, out Vector3 f))
            f = from;

        // Up to 32 samples are taken from the zone interior.
        const int pickCount = 32;
        _zoneGoalScratch.Clear();
        _zoneGoalPathLengths.Clear();
        // The start offset rotates the order of the 32 attempts, so different seeds reach the
        // sample seeds in a different order.
        int start = SeededPick(seed, pickCount);

        for (int k = 0; k < pickCount; k++)
        {
            int attempt = (start + k) % pickCount;
            // 7919 spaces the per-attempt seeds apart.
            if (!zone.TryGetRandomNavPoint(seed + attempt * 7919, out Vector3 raw))
                continue;
            if (!SnapNav(raw, out Vector3 g))
                continue;
            NavMeshPath path = ScratchPath;
            if (!NavMesh.CalculatePath(f, g, NavFilterAllAreas(), path) || !IsUsableNavPath(path))
                continue;
            // A partial path still counts when its end lies within 2 m of the sample.
            if (path.status != NavMeshPathStatus.PathComplete
                && (path.corners[path.corners.Length - 1] - g).sqrMagnitude > 2f * 2f)
                continue;

            float len = PathLength(path);
            if (len == float.MaxValue)
                continue;

            // A sample whose squared distance to a goal already kept is below 0.8 (about 0.89 m)
            // counts as a duplicate and is skipped.
            bool nearExisting = false;
            for (int i = 0; i < _zoneGoalScratch.Count; i++)
            {
                if ((_zoneGoalScratch[i] - g).sqrMagnitude < 0.8f)
                {
                    nearExisting = true;
                    break;
                }
            }

            if (nearExisting)
                continue;

            // The insertion index comes after all equal or shorter lengths. With kept lengths 10,
            // 12 and 15, a new length of 11 gives ins = 1.
            int ins = 0;
            while (ins < _zoneGoalPathLengths.Count && _zoneGoalPathLengths[ins] <= len)
                ins++;

            // A goal that would rank fifth or lower is dropped without being inserted.
            if (ins >= 4)
                continue;

            _zoneGoalScratch.Insert(ins, g);
            _zoneGoalPathLengths.Insert(ins, len);
            // The lists are trimmed back to four entries, dropping the longest.
            if (_zoneGoalScratch.Count > 4)
            {
                _zoneGoalScratch.RemoveAt(_zoneGoalScratch.Count - 1);
                _zoneGoalPathLengths.RemoveAt(_zoneGoalPathLengths.Count - 1);
            }
        }

        // If no interior sample worked, a boundary point 1.4 m out is tried, then a zone entry
        // point; each needs a usable path.
        if (_zoneGoalScratch.Count == 0)
        {
            if (zone.TryGetBoundaryNavPoint(f, seed, 1.4f, out Vector3 inRaw)
                && SnapNav(inRaw, out Vector3 inGoal)
                && NavMesh.CalculatePath(f, inGoal, NavFilterAllAreas(), ScratchPath)
                && IsUsableNavPath(ScratchPath))
            {
                goal = inGoal;
                return true;
            }

            if (TryGetZoneEntryPoint(zone, f, seed, 1.4f, out Vector3 raw, out _)
                && SnapNav(raw, out Vector3 fallback)
                && NavMesh.CalculatePath(f, fallback, NavFilterAllAreas(), ScratchPath)
                && IsUsableNavPath(ScratchPath))
            {
                goal = fallback;
                return true;
            }

            return false;
        }

        // The pick comes from at most the three shortest goals; with a single candidate SeededPick
        // returns 0.
        int pick = SeededPick(seed + 17, Mathf.Min(3, _zoneGoalScratch.Count));
        goal = _zoneGoalScratch[pick];
        return true;
    }

    public static bool TryGetAssignedPlantDestination(int botPlayerId, out Vector3 point)
    {
        // A stored destination at the origin counts as absent.
        return _botPlantDest.TryGetValue(botPlayerId, out point) && point.sqrMagnitude > 0.01f;
    }

    /// <summary>Near own spawn, replace goals farther than the gate distance with a spawn exit waypoint.</summary>
    public static void ResolveSpawnGateGoal(Vector3 from, MultiplayerTeams.Team team, int botPlayerId, int slot, ref Vector3 goal)
    {
        // A zero goal or a zero start means the value is unknown, and the goal is left as it is.
        if (goal.sqrMagnitude < 0.01f || from.sqrMagnitude < 0.01f)
            return;
        if (!IsNearOwnSpawn(from, team, slot, 16f))
            return;

        // Goals within 12 m are reached directly even when the bot is near spawn.
        float gateDist = 12f;
        if ((from - goal).sqrMagnitude < gateDist * gateDist)
            return;

        Vector3 exit;
        // The goal is only replaced when a non-zero exit waypoint was found.
        if (TryGetSpawnExitWaypointForBot(team, botPlayerId, slot, from, goal, out exit) && exit.sqrMagnitude > 0.01f)
            goal = exit;
    }

    public static void ApplyRoutedGoal(Vector3 from, MultiplayerTeams.Team team, int botPlayerId, int slot, ref Vector3 goal)
    {
        if (goal.sqrMagnitude < 0.01f)
            return;

        // The spawn gate runs first, so the patrol leg below is computed toward the exit waypoint
        // whenever one replaced the goal.
        ResolveSpawnGateGoal(from, team, botPlayerId, slot, ref goal);

        if (BotPatrolRoute.TryGetNextPointToward(team, botPlayerId, slot, from, goal, out Vector3 leg)
            && leg.sqrMagnitude > 0.01f)
        {
            goal = leg;
        }

        // The offset is applied last, so it moves the final waypoint rather than the goal used for
        // routing.
        BotNavVariety.ApplyGoalOffset(botPlayerId, slot, ref goal);
    }

    private static float PathLength(NavMeshPath path)
    {
        // float.MaxValue marks a path that cannot be measured; callers skip such paths.
        if (path?.corners == null || path.corners.Length < 2)
            return float.MaxValue;

        float len = 0f;
        // The length is the sum of the straight segments between consecutive corners.
        for (int i = 1; i < path.corners.Length; i++)
            len += Vector3.Distance(path.corners[i - 1], path.corners[i]);
        return len;
    }

    /// <summary>Zone entry point, preferring the side facing 'from'.</summary>
    private static bool TryGetZoneEntryPoint(BombZone zone, int slot, float outward, out Vector3 point, out char siteLetter)
        => TryGetZoneEntryPoint(zone, Vector3.zero, slot, outward, out point, out siteLetter);

    /// <summary>
    /// Tries, in order: an approach waypoint facing 'from', a boundary point, an approach point, a
    /// cover point, eight rays to the zone box walls, and finally a random point inside the zone.
    /// </summary>
    private static bool TryGetZoneEntryPoint(
        BombZone zone,
        Vector3 from,
        int slot,
        float outward,
        out Vector3 point,
        out char siteLetter)
    {
        point = Vector3.zero;
        siteLetter = 'A';
        if (zone == null)
            return false;

        siteLetter = zone.zoneType == BombZone.ZoneType.A ? 'A' : 'B';

        // This step needs a non-zero 'from' so the waypoint can face the bot's side.
        if (from.sqrMagnitude > 0.01f && zone.TryGetBotApproachWaypoint(from, slot, out point)
            && SnapNav(point, out point))
            return true;

        if (zone.TryGetBoundaryNavPoint(from, slot, outward, out point))
            return true;

        // Approach and cover points count only when their snap lands outside the zone.
        if (zone.TryGetApproachPoint(slot, outward, out Vector3 approach) && SnapNav(approach, out point)
            && !zone.IsInZone(point))
            return true;

        if (zone.TryGetCoverPoint(slot + 1, out Vector3 cover) && SnapNav(cover, out point)
            && !zone.IsInZone(point))
            return true;

        Vector3 center = zone.transform.position;
        Vector3 half = zone.EffectiveZoneSize * 0.5f;
        for (int k = 0; k < 8; k++)
        {
            // Headings start at slot * 67 degrees and step by 45, so all eight directions are
            // covered.
            float yaw = slot * 67f + k * 45f;
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
                continue;
            dir.Normalize();
            // tx and tz are the ray distances to the box faces. With half extents (4, _, 6):
            // heading 0 gives tz = 6; heading 45 gives tx = 5.66 and tz = 8.49, so 5.66 is used.
            float tx = Mathf.Abs(dir.x) > 0.001f ? half.x / Mathf.Abs(dir.x) : float.MaxValue;
            float tz = Mathf.Abs(dir.z) > 0.001f ? half.z / Mathf.Abs(dir.z) : float.MaxValue;
            // The minimum distance to a wall is extended by the outward distance, but by at least
            // 0.5 m, so the point lies past the edge.
            float wallDist = Mathf.Min(tx, tz) + Mathf.Max(0.5f, outward);
            Vector3 raw = center + zone.transform.rotation * (dir * wallDist);
            if (SnapNav(raw, out point) && !zone.IsInZone(point))
                return true;
        }

        // The last resort is a random nav point inside the zone itself.
        if (zone.TryGetRandomNavPoint(slot, out point))
            return true;

        return false;
    }

    /// <summary>
    /// Three sampling tries, each passed through the clearance push. A failure leaves the snapped
    /// point at zero.
    /// </summary>
    private static bool SnapNav(Vector3 raw, out Vector3 snapped)
    {
        snapped = Vector3.zero;
        if (NavMesh.SamplePosition(raw, out NavMeshHit hit, 4f, NavFilterAllAreas()))
        {
            snapped = SnapNavWithClearance(hit.position);
            return true;
        }

        // The second try searches within 10 m of a point 12 m higher, which finds the mesh for raw
        // points that sit below it.
        if (NavMesh.SamplePosition(raw + Vector3.up * 12f, out hit, 10f, NavFilterAllAreas()))
        {
            snapped = SnapNavWithClearance(hit.position);
            return true;
        }

        // The last try widens the search radius to 12 m around the raw point.
        if (NavMesh.SamplePosition(raw, out hit, 12f, NavFilterAllAreas()))
        {
            snapped = SnapNavWithClearance(hit.position);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only red and blue map to registry team ids; any other team is never inside a buy zone.
    /// </summary>
    public static bool IsInBuyZone(Vector3 worldPos, MultiplayerTeams.Team team)
    {
        string teamId = team == MultiplayerTeams.Team.blue ? "blue"
            : team == MultiplayerTeams.Team.red ? "red"
            : "";
        if (string.IsNullOrEmpty(teamId))
            return false;

        return BmMapZoneRegistry.IsWorldPointInTeamBuyZone(worldPos, teamId);
    }

    /// <summary>
    /// Drops every per-bot zone index and destination, and resets the round salt so seeds lose
    /// their round component.
    /// </summary>
    public static void ClearPlantZoneAssignments()
    {
        _botPlantZoneIndex.Clear();
        _botPlantDest.Clear();
        _roundRouteSalt = 0;
    }

    public static void SetServerRoundOverride(int round)
    {
        // Non-positive rounds and the round already set are ignored, so repeated calls within a
        // round keep the current assignments.
        if (round <= 0 || _serverRoundOverride == round)
            return;

        _serverRoundOverride = round;
        BotNavVariety.SetServerRoundOverride(round);
        // The salt is recomputed from the new round, and the assignments from the previous round
        // are dropped.
        _roundRouteSalt = BotNavVariety.RoundSalt(round);
        _botPlantZoneIndex.Clear();
        _botPlantDest.Clear();
    }

    public static void ClearServerRoundOverride()
    {
        _serverRoundOverride = -1;
        BotNavVariety.ClearServerRoundOverride();
        // Also clears the assignments and the salt.
        ClearPlantZoneAssignments();
    }

    private static int CurrentRound()
    {
        if (_serverRoundOverride > 0)
            return _serverRoundOverride;
        // With no override and no BombManager, the round is 0.
        return BombManager.Instance != null ? BombManager.Instance.ServerRound : 0;
    }

    public static void InvalidatePlantDestination(int botPlayerId)
    {
        // The next TryGetRandomPlantGoalForBot call samples a new destination for this bot.
        _botPlantDest.Remove(botPlayerId);
    }

    /// <summary>
    /// Pre-assign plant zones and per-bot plant goals for red bots.
    /// Orders use the current round so bots keep their site across phases.
    /// </summary>
    public static void AssignPlantZonesForBots()
    {
        // Assignments are rebuilt from scratch on every call.
        EnsureFresh();
        _botPlantZoneIndex.Clear();
        _botPlantDest.Clear();
        if (_plantZones.Count == 0)
            return;

        _roundRouteSalt = BotNavVariety.RoundSalt(CurrentRound());

        var siteLetters = new List<char>(2);
        // Builds the distinct site letters in list order; a null zone counts as 'A' here. Because
        // A zones sort first, 'A' is at index 0 when present.
        for (int i = 0; i < _plantZones.Count; i++)
        {
            char letter = _plantZones[i] != null && _plantZones[i].zoneType == BombZone.ZoneType.B ? 'B' : 'A';
            if (!siteLetters.Contains(letter))
                siteLetters.Add(letter);
        }

        if (siteLetters.Count == 0)
            return;

        // This index is the site where the red rotation starts this round.
        int roundStrategySite = BotNavVariety.RoundStrategySiteIndex(MultiplayerTeams.Team.red, siteLetters.Count);
        int numBots = BotNavSync.GetTargetBotCount();
        int redOrdinal = 0;
        // Bot ids are -101 - slot. Slots are walked from the highest down, so the most negative id
        // gets red ordinal 0.
        for (int slot = numBots - 1; slot >= 0; slot--)
        {
            int myId = -101 - slot;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(myId, out var mp) || mp == null)
                continue;
            if (mp.GetTeam() != MultiplayerTeams.Team.red)
                continue;

            int ordinal = redOrdinal++;
            // Red bots alternate sites, starting at the round's strategy site. With two letters
            // and strategy site 1, ordinal 0 gets index 1, ordinal 1 gets index 0 and ordinal 2
            // gets index 1.
            int si = (roundStrategySite + (ordinal % siteLetters.Count)) % siteLetters.Count;
            char preferLetter = siteLetters[si];

            int siteMatch = 0;
            for (int i = 0; i < _plantZones.Count; i++)
            {
                BombZone z = _plantZones[i];
                if (z == null) continue;
                char l = z.zoneType == BombZone.ZoneType.B ? 'B' : 'A';
                if (l == preferLetter) siteMatch++;
            }
            if (siteMatch == 0)
                continue;

            // A seeded pick chooses among zones with the preferred letter, counting through them
            // in list order.
            int pick = BotNavVariety.SeededPick(RouteSeed(myId, slot, extra: 5), siteMatch);
            int chosen = 0;
            for (int i = 0; i < _plantZones.Count; i++)
            {
                BombZone z = _plantZones[i];
                if (z == null) continue;
                char l = z.zoneType == BombZone.ZoneType.B ? 'B' : 'A';
                if (l != preferLetter) continue;
                if (pick-- == 0)
                {
                    chosen = i;
                    break;
                }
            }

            // The index is stored even when no destination is found below.
            _botPlantZoneIndex[myId] = chosen;

            BombZone zone = _plantZones[chosen];
            // The destination is sampled from the bot's red spawn. If that fails, only the zone
            // index is kept, and TryGetRandomPlantGoalForBot samples later from the bot's
            // position.
            if (zone != null
                && TryGetOwnSpawnPoint(MultiplayerTeams.Team.red, slot, out Vector3 spawn)
                && TryFindReachableZoneGoal(spawn, zone, RouteSeed(myId, slot, extra: 3), out Vector3 goal))
            {
                _botPlantDest[myId] = goal;
            }
        }
    }

    private static int PlantZoneIndexForBot(int botPlayerId, int slot)
    {
        // A round assignment wins if there is one. The derived index below is recomputed on each
        // call and never stored.
        if (_botPlantZoneIndex.TryGetValue(botPlayerId, out int cached))
            return cached;

        EnsureFresh();
        if (_plantZones.Count == 0)
            return 0;

        bool hasSite = false;
        bool hasB = false;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            if (_plantZones[i] == null)
                continue;
            if (_plantZones[i].zoneType == BombZone.ZoneType.B)
                hasB = true;
            else
                hasSite = true;
        }

        // Counts site kinds, not zones: two A zones and no B zone still give a site count of 1.
        int siteCount = (hasSite ? 1 : 0) + (hasB ? 1 : 0);
        if (siteCount == 0)
            return 0;
        int roundTactic = BotNavVariety.RoundStrategySiteIndex(MultiplayerTeams.Team.red, siteCount);
        // Example: round tactic 1, slot 4 and two sites give (1 + 0) % 2 = 1, which is site 'B'.
        int siteSlice = (roundTactic + (Mathf.Abs(slot) % siteCount)) % siteCount;
        char siteLetter = siteCount == 1
            ? (hasB ? 'B' : 'A')
            : (siteSlice == 0 ? 'A' : 'B');

        int matches = 0;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null) continue;
            char letter = z.zoneType == BombZone.ZoneType.B ? 'B' : 'A';
            if (letter == siteLetter)
                matches++;
        }

        // The seed extra (5) matches AssignPlantZonesForBots, so the same letter leads to the same
        // zone choice.
        int pick = SeededPick(RouteSeed(botPlayerId, slot, extra: 5), matches);
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null) continue;
            char letter = z.zoneType == BombZone.ZoneType.B ? 'B' : 'A';
            if (letter != siteLetter) continue;
            if (pick-- == 0)
                return i;
        }

        // Returned when no zone matched the pick.
        return 0;
    }

    private static int PlantZoneIndexForRoundTactic(int botPlayerId, int slot)
    {
        return PlantZoneIndexForBot(botPlayerId, slot);
    }

    private static int RouteSeed(int botPlayerId, int slot, int extra = 0)
    {
        // The per-bot seed is shifted by the round salt, so seeds change between rounds.
        return BotNavVariety.BotSeed(botPlayerId, slot, extra) + _roundRouteSalt;
    }

    /// <summary>
    /// Xorshift mixing of the seed, reduced modulo count. A count of zero or one always gives 0.
    /// </summary>
    private static int SeededPick(int seed, int count)
    {
        if (count <= 1)
            return 0;
        unchecked
        {
            int x = seed;
            x ^= x << 13;
            x ^= (int)((uint)x >> 17);
            x ^= x << 5;
            // Example: seed 1 mixes to 8193 and then to 270369, and 270369 % 3 = 0.
            return (int)((uint)x % (uint)count);
        }
    }

    private static int BotTeamOrdinal(int botPlayerId, MultiplayerTeams.Team team)
    {
        int slot = BotNavSync.SlotFromBotId(botPlayerId);
        // Ids below -1000000 use their slot directly.
        if (botPlayerId < -1000000)
            return slot;

        // Bots that are unknown, null or have a non-negative id also fall back to their slot.
        if (!MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var mp)
            || mp == null
            || mp.ID >= 0)
            return slot;

        int num = BotNavSync.GetTargetBotCount();
        int ordinal = 0;
        // Example: bot -103 with four target bots. s2 = 3 checks -104 and counts it if it is on
        // the same team; s2 = 2 reaches -103 and returns the count.
        for (int s2 = num - 1; s2 >= 0; s2--)
        {
            int otherId = -101 - s2;
            if (otherId == botPlayerId)
                return ordinal;
            if (otherId >= botPlayerId)
                continue;
            if (MultiplayerNetwork.allPlayers.TryGetValue(otherId, out var other)
                && other != null
                && other.GetTeam() == team)
                ordinal++;
        }

        return ordinal;
    }

    /// <summary>Server-side tactical blue destination.</summary>
    public static bool TryGetServerBlueTacticalPoint(int botPlayerId, int slot, int teamOrdinal, out Vector3 point)
    {
        EnsureFresh();
        point = Vector3.zero;
        if (_plantZones.Count == 0)
            return false;

        const int blueTacticCount = 5;
        // There are five tactic slots. The bot's ordinal and the round each select one slot.
        int greet = Mathf.Abs(teamOrdinal) % blueTacticCount;
        int rotation = Mathf.Abs(CurrentRound() - 1) % blueTacticCount;
        // The one bot whose slot matches this round's rotation goes to red spawn, the enemy of
        // blue.
        if (greet == rotation)
            return TryGetEnemySpawnPoint(MultiplayerTeams.Team.blue, slot, out point);

        // The remaining ordinals close the gap left by the rusher. With rotation 2, ordinal 3
        // becomes 2 and ordinal 1 stays 1.
        int peerSlot = greet < rotation ? greet : greet - 1;
        bool hasSite = false;
        bool hasB = false;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            if (_plantZones[i] == null) continue;
            if (_plantZones[i].zoneType == BombZone.ZoneType.B) hasB = true;
            else hasSite = true;
        }

        int siteCount = (hasSite ? 1 : 0) + (hasB ? 1 : 0);
        if (siteCount == 0)
            return false;
        int roundTactic = BotNavVariety.RoundStrategySiteIndex(MultiplayerTeams.Team.blue, siteCount);
        int siteSlice = (roundTactic + (peerSlot % siteCount)) % siteCount;
        // A non-zero slice always means 'B'. Slice 0 means 'A' when an A-type zone exists,
        // otherwise 'B'.
        char siteLetter = siteSlice == 0 ? (hasSite ? 'A' : 'B') : 'B';

        int matches = 0;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null) continue;
            char letter = z.zoneType == BombZone.ZoneType.B ? 'B' : 'A';
            if (letter == siteLetter)
                matches++;
        }
        if (matches == 0)
            return false;

        // The round is added on top of the salted seed.
        int pick = SeededPick(RouteSeed(botPlayerId, slot, extra: 29) + CurrentRound(), matches);
        BombZone zone = null;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null) continue;
            char letter = z.zoneType == BombZone.ZoneType.B ? 'B' : 'A';
            if (letter != siteLetter)
                continue;
            if (pick-- == 0)
            {
                zone = z;
                break;
            }
        }

        if (zone == null)
            return false;

        // Samples from blue spawn when there is one, otherwise from the zone center.
        Vector3 from = TryGetOwnSpawnPoint(MultiplayerTeams.Team.blue, slot, out Vector3 spawn) ? spawn : zone.Center;
        if (TryFindReachableZoneGoal(from, zone, RouteSeed(botPlayerId, slot, extra: 37), out point))
            return true;
        // If no interior goal is reachable, a zone entry point 0.6 m out is used.
        return TryGetZoneEntryPoint(zone, from, slot, 0.6f, out point, out _);
    }

    /// <summary>
    /// Blue patrol point at the bot's assigned site, with cover and entry fallbacks.
    /// </summary>
    public static bool TryGetPatrolPointForBot(int botPlayerId, int slot, out Vector3 point)
    {
        EnsureFresh();
        point = Vector3.zero;
        if (_plantZones.Count == 0)
            return false;

        bool hasSite = false;
        bool hasB = false;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            if (_plantZones[i] == null) continue;
            if (_plantZones[i].zoneType == BombZone.ZoneType.B) hasB = true;
            else hasSite = true;
        }

        int siteCount = (hasSite ? 1 : 0) + (hasB ? 1 : 0);
        if (siteCount == 0)
            return false;
        int roundTactic = BotNavVariety.RoundStrategySiteIndex(MultiplayerTeams.Team.blue, siteCount);
        // Blue ordinal among blue bots, so teammates spread over sites rather than by raw slot.
        int teamOrd = BotTeamOrdinal(botPlayerId, MultiplayerTeams.Team.blue);
        // Example: round tactic 0, ordinal 3 and two sites give slice 1, which is 'B'.
        int siteSlice = (roundTactic + (teamOrd % siteCount)) % siteCount;
        char siteLetter = siteCount == 1
            ? (hasB ? 'B' : 'A')
            : (siteSlice == 0 ? 'A' : 'B');

        int matches = 0;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null) continue;
            char letter = z.zoneType == BombZone.ZoneType.B ? 'B' : 'A';
            if (letter == siteLetter)
                matches++;
        }

        if (matches == 0)
            return false;

        // A different seed extra (9) than the red picks, so the zone choice for the same bot
        // differs between teams.
        int pick = SeededPick(RouteSeed(botPlayerId, slot, extra: 9), matches);
        BombZone zone = null;
        for (int i = 0; i < _plantZones.Count; i++)
        {
            BombZone z = _plantZones[i];
            if (z == null) continue;
            char letter = z.zoneType == BombZone.ZoneType.B ? 'B' : 'A';
            if (letter != siteLetter)
                continue;
            if (pick-- == 0)
            {
                zone = z;
                break;
            }
        }

        if (zone == null)
            return false;

        // Samples from blue spawn, otherwise from the snapped zone center, otherwise from the raw
        // center.
        Vector3 from;
        if (TryGetOwnSpawnPoint(MultiplayerTeams.Team.blue, slot, out Vector3 spawn))
            from = spawn;
        else if (!SnapNav(zone.Center, out from))
            from = zone.Center;

        if (TryFindReachableZoneGoal(from, zone, RouteSeed(botPlayerId, slot, extra: 13), out point))
            return true;

        // The effective slot here uses variety argument 8 and feeds both the cover and the entry
        // fallbacks.
        int keepOut = BotNavVariety.EffectiveSlot(botPlayerId, slot, 8);
        if (zone.TryGetCoverPoint(keepOut, out point) && SnapNav(point, out point) && !zone.IsInZone(point))
            return true;

        if (TryGetZoneEntryPoint(zone, from, keepOut, 0.6f, out point, out _))
            return true;

        // The final fallback is the slot's defend site, whichever zone that is.
        return TryGetDefendSiteForSlot(slot, out point);
    }

    public static bool TryGetRandomPlantGoalForBot(
        Vector3 from,
        int botPlayerId,
        int slot,
        out Vector3 point,
        out char siteLetter)
    {
        siteLetter = 'A';
        point = Vector3.zero;
        EnsureFresh();
        if (_plantZones.Count == 0)
            return false;

        // Uses the same zone index as TryGetPlantStandPointForBot, so the goal and the stand point
        // agree.
        int idx = PlantZoneIndexForRoundTactic(botPlayerId, slot);
        BombZone zone = _plantZones[idx];
        if (zone == null)
            return false;

        siteLetter = zone.zoneType == BombZone.ZoneType.B ? 'B' : 'A';

        // A cached destination is reused while it still resolves to this zone's letter and is
        // reachable. For a partial path, the reached end is used.
        if (_botPlantDest.TryGetValue(botPlayerId, out Vector3 assigned)
            && GetSiteLetterAt(assigned) == siteLetter
            && HasReachablePath(from, assigned, out Vector3 assignEnd))
        {
            point = assignEnd;
            ApplyRoutedGoal(from, MultiplayerTeams.Team.red, botPlayerId, slot, ref point);
            return true;
        }

        // A cached destination that failed the check is dropped before a new one is sampled.
        if (_botPlantDest.ContainsKey(botPlayerId))
            _botPlantDest.Remove(botPlayerId);

        // The alternate-goal index shifts the seed, so a bot asking for an alternative samples a
        // different set.
        int altIdx = BombBotBrain.GetAltGoalIndex(botPlayerId);
        int seed = RouteSeed(botPlayerId, slot, extra: 21 + altIdx * 97);
        if (TryFindReachableZoneGoal(from, zone, seed, out point))
        {
            // The unrouted goal is cached before routing, so later calls route again from the
            // bot's new position.
            _botPlantDest[botPlayerId] = point;
            ApplyRoutedGoal(from, MultiplayerTeams.Team.red, botPlayerId, slot, ref point);
            return true;
        }

        // If nothing is reachable from the current position, sampling is repeated from red spawn.
        if (TryGetOwnSpawnPoint(MultiplayerTeams.Team.red, slot, out Vector3 spawn)
            && TryFindReachableZoneGoal(spawn, zone, RouteSeed(botPlayerId, slot, extra: 27), out point))
        {
            _botPlantDest[botPlayerId] = point;
            ApplyRoutedGoal(from, MultiplayerTeams.Team.red, botPlayerId, slot, ref point);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Round assignments made by AssignPlantZonesForBots: bot player id to an index into
    /// _plantZones.
    /// </summary>
    private static readonly Dictionary<int, int> _botPlantZoneIndex = new Dictionary<int, int>();
    /// <summary>
    /// Bot player id to its sampled plant destination, stored before any routing is applied.
    /// </summary>
    private static readonly Dictionary<int, Vector3> _botPlantDest = new Dictionary<int, Vector3>();
}
