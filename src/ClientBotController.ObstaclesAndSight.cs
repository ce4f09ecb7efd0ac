/*
 * Gives the client-side bot its obstacle handling and its target search. The movement helpers
 * combine NavMesh queries (closest edge, sample, raycast) with physics sphere casts on the
 * line-of-sight mask. With these they judge whether a flat direction is open, pull path corners
 * toward the mesh interior, spread bots apart and spot short gaps worth jumping. When the current
 * heading is blocked they pick a recovery heading, trying in turn the next path corner, an
 * interior point, an edge slide, a ring of sampled directions and the two strafes. The sight
 * helpers map networked players to transforms, cached per player ID with a retry delay. They keep
 * only living, unprotected players of the right team and accept a target within 105 units when
 * neither a ray hit nor smoke blocks it.
 */
using System.Collections.Generic;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.AI;

public partial class ClientBotController : MonoBehaviour
{
    private float _navAgentRadius = 0.25f;

    private float _navAgentHeight = 1.6f;

    private float _combatStrafeDir = 1f;

    private int _pendingBotGrenadeWeaponId = -1;

    private int _pendingBotGrenadeRestoreWeaponId = -1;

    /// <summary>
    /// Starts as grounded, and the probe frame starts at -1, which no frame count matches, so the
    /// first check cannot count as already done this frame.
    /// </summary>
    private bool _remoteGroundedCached = true;

    private int _remoteGroundProbeFrame = -1;

    /// <summary>
    /// Finds a point a short way along the nearest NavMesh edge, for a bot within 1.1 units of that
    /// edge. The edge tangent is up crossed with the flattened edge normal. Its sign is chosen to
    /// point toward the target, and a tie is broken per bot. A NavMesh ray 3.5 units along it gives
    /// the point. If that ray is clear or stops too close, the navmesh near the ray's end is
    /// sampled instead.
    /// </summary>
    private bool TryGetNavEdgeSlidePoint(Vector3 navTarget, out Vector3 slidePoint)
    {
        slidePoint = transform.position;
        if (!UnityEngine.AI.NavMesh.FindClosestEdge(transform.position, out var edge, NavFilterAllAreas()))
            return false;
        if (edge.distance > 1.1f)
            return false;

        Vector3 edgeNormal = edge.normal;
        // The slide must be horizontal, so the normal is flattened, and a nearly vertical normal
        // that shrinks to almost nothing is rejected before it is used in the cross product.
        edgeNormal.y = 0f;
        if (edgeNormal.sqrMagnitude < 0.01f)
            return false;
        edgeNormal.Normalize();

        Vector3 toTarget = navTarget - transform.position;
        toTarget.y = 0f;
        Vector3 slideAlongEdge = Vector3.Cross(Vector3.up, edgeNormal);
        if (slideAlongEdge.sqrMagnitude < 0.01f)
            return false;
        slideAlongEdge.Normalize();

        int slot = BotNavSync.SlotFromBotId(BotPlayerId);
        // The parity of ID plus slot splits bots into two groups, so bots facing the same edge do
        // not all pick the same side when the target gives no preference.
        bool preferLeft = ((BotPlayerId + slot) & 1) == 0;
        if (toTarget.sqrMagnitude > 0.01f)
        {
            float dotPlus = Vector3.Dot(slideAlongEdge, toTarget.normalized);
            float dotMinus = Vector3.Dot(-slideAlongEdge, toTarget.normalized);
            // With preferLeft, a tie keeps the positive tangent, since >= is used. Without it, a
            // tie flips to the negative one. A target straight along the edge normal gives dotPlus
            // equal to dotMinus, both 0, which is exactly that tie.
            slideAlongEdge = (preferLeft ? dotPlus >= dotMinus : dotPlus > dotMinus) ? slideAlongEdge : -slideAlongEdge;
        }
        else if (!preferLeft)
        {
            slideAlongEdge = -slideAlongEdge;
        }

        // NavMesh.Raycast traces across the mesh surface, so the start is snapped onto the mesh
        // whenever a sample within NavSampleRadius succeeds.
        Vector3 navOrigin = transform.position;
        if (UnityEngine.AI.NavMesh.SamplePosition(navOrigin, out var originHit, NavSampleRadius(), NavFilterAllAreas()))
            navOrigin = originHit.position;

        Vector3 probeTarget = navOrigin + slideAlongEdge * 3.5f;
        // A true result means the ray met the mesh boundary. The stop point is used only if it
        // lies more than about 0.28 units (0.08 squared) from the bot, so the bot does not stall
        // in place.
        if (UnityEngine.AI.NavMesh.Raycast(navOrigin, probeTarget, out var hit, NavFilterAllAreas()))
        {
            slidePoint = hit.position;
            if ((slidePoint - transform.position).sqrMagnitude > 0.08f)
                return true;
        }

        // The ray was clear or stopped too close, so the 3.5-unit end point is snapped to any mesh
        // within 2.5 units, under the same minimum-distance rule.
        if (UnityEngine.AI.NavMesh.SamplePosition(probeTarget, out var slideHit, 2.5f, NavFilterAllAreas()))
        {
            slidePoint = slideHit.position;
            return (slidePoint - transform.position).sqrMagnitude > 0.08f;
        }

        return false;
    }

    /// <summary>
    /// Recovery when the current heading is blocked: pick a clear NavMesh direction
    /// instead of repathing into a continuous movement loop.
    /// </summary>
    private bool TryResolveBlockedNavDirection(Vector3 blockedDir, Vector3 navTarget, out Vector3 moveDir)
    {
        moveDir = Vector3.zero;
        // Vertical parts are dropped. A flat or zero input falls back to the bot's forward so the
        // strafe cross product later on still has a direction.
        blockedDir.y = 0f;
        if (blockedDir.sqrMagnitude < 0.01f)
            blockedDir = transform.forward;
        blockedDir.Normalize();

        // First choice is the current path corner, used when it is more than about 0.45 units away
        // (0.2 squared) and its own direction is not blocked.
        if (_navPath?.corners != null && _navCornerIndex < _navPath.corners.Length)
        {
            Vector3 translated = _navPath.corners[_navCornerIndex] - transform.position;
            translated.y = 0f;
            if (translated.sqrMagnitude > 0.2f)
            {
                Vector3 cornerDir = translated.normalized;
                if (!IsNavDirectionBlocked(cornerDir))
                {
                    moveDir = cornerDir;
                    return true;
                }
            }
        }

        if (TryGetNavInteriorRecoveryPoint(out Vector3 interior))
        {
            Vector3 interiorDir = interior - transform.position;
            interiorDir.y = 0f;
            if (interiorDir.sqrMagnitude > 0.05f)
            {
                moveDir = interiorDir.normalized;
                return true;
            }
        }

        if (TryGetNavEdgeSlidePoint(navTarget, out Vector3 slidePoint))
        {
            Vector3 slideDir = slidePoint - transform.position;
            slideDir.y = 0f;
            if (slideDir.sqrMagnitude > 0.05f)
            {
                moveDir = slideDir.normalized;
                return true;
            }
        }

        // 18 samples gives 20-degree steps. The result is checked again because a winning score
        // alone does not prove the short-range probes are clear.
        Vector3 openDir = FindBestOpenDirection(blockedDir, 18);
        if (openDir.sqrMagnitude > 0.01f && !IsNavDirectionBlocked(openDir))
        {
            moveDir = openDir;
            return true;
        }

        // Up crossed with the blocked heading is its right-hand side. Right is tried first, then
        // left. If both are blocked, moveDir stays zero.
        Vector3 strafe = Vector3.Cross(Vector3.up, blockedDir).normalized;
        if (!IsNavDirectionBlocked(strafe))
        {
            moveDir = strafe;
            return true;
        }
        if (!IsNavDirectionBlocked(-strafe))
        {
            moveDir = -strafe;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Treats a zero-length direction as blocked. A wall hit on the sphere cast within 1.2 units
    /// also counts as blocked. Otherwise it is blocked only when a NavMesh ray toward a point 1.2
    /// units out stops at a distance under NavMeshRepathIntervalBm.
    /// </summary>
    private bool IsNavDirectionBlocked(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f)
            return true;
        dir.Normalize();

        // Geometry first: a direction near a navmesh edge can raycast "clear" while the wall mesh is in the way.
        if (Physics.SphereCast(transform.position + Vector3.up * 0.9f, WallProbeRadius, dir, out RaycastHit wall, 1.2f, GetLosMask(), QueryTriggerInteraction.Ignore))
            return true;

        // Snapping the start to the mesh lets the NavMesh ray measure from where the agent
        // actually stands on the surface.
        Vector3 navOrigin = transform.position;
        if (UnityEngine.AI.NavMesh.SamplePosition(navOrigin, out UnityEngine.AI.NavMeshHit originHit, NavSampleRadius(), NavFilterAllAreas()))
            navOrigin = originHit.position;

        Vector3 probe = navOrigin + dir * 1.2f;
        return UnityEngine.AI.NavMesh.Raycast(navOrigin, probe, out UnityEngine.AI.NavMeshHit navHit, NavFilterAllAreas())
               && navHit.distance < NavMeshRepathIntervalBm;
    }

    /// <summary>
    /// True only when an edge is found within NavAgentRadius() times NavMeshRepathIntervalBm. A
    /// failed edge query reads as not at an edge.
    /// </summary>
    private bool IsAtNavMeshEdge()
    {
        return UnityEngine.AI.NavMesh.FindClosestEdge(transform.position, out UnityEngine.AI.NavMeshHit edge, NavFilterAllAreas())
               && edge.distance < NavAgentRadius() * NavMeshRepathIntervalBm;
    }

    /// <summary>
    /// Turns a raw path corner into a nearer steering target. The corner is pulled inward, shifted
    /// for traffic and pulled inward again, so the traffic shift cannot leave it on an edge. The
    /// target is then placed along the line toward the corner, capped at an approach distance, and
    /// snapped back onto the mesh.
    /// </summary>
    private Vector3 SoftenNavCornerTarget(Vector3 corner)
    {
        corner = BiasTowardNavMeshInterior(corner);
        corner = OffsetNavCornerForTraffic(corner);
        corner = BiasTowardNavMeshInterior(corner);

        Vector3 toCorner = corner - transform.position;
        toCorner.y = 0f;
        float dist = toCorner.magnitude;
        // Within 0.05 units the direction is undefined, so the adjusted corner is returned
        // unchanged.
        if (dist < 0.05f)
            return corner;

        float minApproach = UsesSmartNavRecovery() ? 0.85f : 0.75f;
        // The approach is held at least minApproach short of the corner, but is never under 0.5.
        // In smart-recovery mode at distance 5, min(2.4, max(0.5, 4.15)) gives 2.4. Without it,
        // min(3.5, 4.25) gives 3.5.
        float maxApproach = UnityEngine.Mathf.Min(UsesSmartNavRecovery() ? 2.4f : 3.5f, UnityEngine.Mathf.Max(0.5f, dist - minApproach));
        if (dist < 1.2f)
        {
            // Very close to corner: stop sooner, but still target navmesh interior.
            maxApproach = UnityEngine.Mathf.Max(0.45f, UnityEngine.Mathf.Min(maxApproach, dist * 0.7f));
        }

        Vector3 softened = transform.position + toCorner.normalized * maxApproach;
        softened = BiasTowardNavMeshInterior(softened);
        // If no mesh lies within 2 units of the shortened point, the adjusted corner itself is
        // used.
        if (UnityEngine.AI.NavMesh.SamplePosition(softened, out UnityEngine.AI.NavMeshHit hit, 2f, NavFilterAllAreas()))
            return BiasTowardNavMeshInterior(hit.position);
        return corner;
    }

    /// <summary>
    /// In smart-recovery mode, tells this bot to give way to a same-team, active bot when three
    /// things hold. The other bot is closer to the shared target by more than StableMoveDirHoldSec,
    /// it has a lower BotPlayerId, and it stands within 4 units (16 squared). Requiring a lower ID
    /// means two bots can never each yield to the other.
    /// </summary>
    private bool ShouldYieldNavToOtherBot(Vector3 navTarget)
    {
        if (!UsesSmartNavRecovery())
            return false;
        // Checked on one frame in four, staggered by ID, so bots spread the cost. Every other
        // frame answers false.
        if (((UnityEngine.Time.frameCount + BotPlayerId) % 4) != 0)
            return false;

        ClientBotController[] bots = BotNavSync.GetActiveBotControllers();
        float selfDist = UnityEngine.Vector3.Distance(transform.position, navTarget);
        for (int i = 0; i < bots.Length; i++)
        {
            ClientBotController other = bots[i];
            if (other == null || other == this || !other.isActiveAndEnabled)
                continue;
            if (other.BotTeam != BotTeam)
                continue;
            float otherDist = UnityEngine.Vector3.Distance(other.transform.position, navTarget);
            if (otherDist >= selfDist - StableMoveDirHoldSec)
                continue;
            if (other.BotPlayerId >= BotPlayerId)
                continue;
            if ((transform.position - other.transform.position).sqrMagnitude <= 16f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Shifts a corner sideways so bots do not pile onto the same point. The shift combines a fixed
    /// per-bot lateral bias with an averaged push away from every nearby active bot of any team.
    /// The result is snapped to the mesh and cached until _trafficOffsetNextAt.
    /// </summary>
    private Vector3 OffsetNavCornerForTraffic(Vector3 corner)
    {
        if (!UsesSmartNavRecovery())
            return corner;

        // Stable per-bot lane: same corner → same lateral offset (prevents L/R flip).
        if (_trafficOffsetValid && UnityEngine.Time.time < _trafficOffsetNextAt
            && (corner - _trafficOffsetSourceCorner).sqrMagnitude < 0.36f)
            return _trafficOffsetResult;

        int slot = BotNavSync.SlotFromBotId(BotPlayerId);
        Vector3 toCorner = corner - transform.position;
        toCorner.y = 0f;
        if (toCorner.sqrMagnitude < 0.04f)
            toCorner = transform.forward;
        toCorner.Normalize();

        float lateral = BotNavVariety.CornerLateralBias(BotPlayerId, slot);
        Vector3 lateralVec = Vector3.Cross(Vector3.up, toCorner) * lateral;

        Vector3 separation = Vector3.zero;
        int nearby = 0;
        foreach (ClientBotController other in BotNavSync.GetActiveBotControllers())
        {
            if (other == null || other == this)
                continue;
            Vector3 away = transform.position - other.transform.position;
            away.y = 0f;
            float d = away.magnitude;
            if (d < 0.05f || d > 3.2f)
                continue;
            // The push weight is 2.4 minus the distance. A bot 1 unit away adds a push of 1.4
            // along the away direction. Bots closer than 0.05 or farther than 3.2 are ignored.
            separation += away.normalized * (2.4f - d);
            nearby++;
        }

        Vector3 offsetCorner = corner + lateralVec;
        if (nearby > 0)
        {
            separation /= nearby;
            // The extra perpendicular shift grows with the bot's slot modulo 5, so bots in the
            // same crowd take different lanes.
            float rankScale = (slot % 5) * NavMeshRepathInterval;
            Vector3 perp = Vector3.Cross(Vector3.up, toCorner) * rankScale;
            offsetCorner += separation * 0.9f + perp;
        }

        if (UnityEngine.AI.NavMesh.SamplePosition(offsetCorner, out UnityEngine.AI.NavMeshHit hit, 2.5f, NavFilterAllAreas()))
            offsetCorner = hit.position;

        _trafficOffsetSourceCorner = corner;
        _trafficOffsetResult = offsetCorner;
        _trafficOffsetValid = true;
        _trafficOffsetNextAt = UnityEngine.Time.time + ForceRepathCooldownSec;
        return offsetCorner;
    }

    /// <summary>
    /// Sets _navWantsJumpGap when the next corner is 0.9 to 3.2 units away horizontally and between
    /// 0.35 below and 0.7 above, and a NavMesh ray toward it stops at a hole. The ray must first
    /// cover more than 0.3 units, and the remaining span must be between 0.45 and
    /// ReturnObjectiveReach. At 2.0 horizontal with a ray stopping at 1.2, the remaining 0.8
    /// qualifies. The flag is held until NavMeshRepathInterval seconds have passed.
    /// </summary>
    private void DetectNavGapToCorner(Vector3 corner)
    {
        Vector3 origin = transform.position;
        Vector3 delta = corner - origin;
        float verticalUp = corner.y - origin.y;

        float horizontal = new Vector3(delta.x, 0f, delta.z).magnitude;

        bool triggerThisFrame = false;
        // A zero _lastNavGapJumpCorner counts as no previous gap jump. Otherwise the same corner,
        // within 0.9 units, is not retried for 3.5 seconds after the last jump attempt.
        bool tooSoonToRetry = _lastNavGapJumpCorner.sqrMagnitude > 0.01f
            && (_lastNavGapJumpCorner - corner).sqrMagnitude < 0.9f * 0.9f
            && (UnityEngine.Time.time - _lastJumpAttemptAt) < 3.5f;
        if (!tooSoonToRetry
            && horizontal >= 0.9f
            && horizontal <= 3.2f
            && verticalUp >= -0.35f
            && verticalUp <= 0.7f)
        {
            Vector3 fromNav = origin;
            if (UnityEngine.AI.NavMesh.SamplePosition(fromNav, out UnityEngine.AI.NavMeshHit fromHit, 1.5f, NavFilterAllAreas()))
                fromNav = fromHit.position;

            // A navmesh ray toward the corner that stops short marks a hole between us and the corner.
            if (UnityEngine.AI.NavMesh.SamplePosition(corner, out UnityEngine.AI.NavMeshHit toHit, 0.7f, NavFilterAllAreas())
                && UnityEngine.AI.NavMesh.Raycast(fromNav, toHit.position, out UnityEngine.AI.NavMeshHit rayHit, NavFilterAllAreas()))
            {
                float clearedBeforeHole = (rayHit.position - fromNav).magnitude;
                float remainingHorizontal = horizontal - clearedBeforeHole;
                if (clearedBeforeHole > 0.3f
                    && remainingHorizontal >= 0.45f
                    && remainingHorizontal <= ReturnObjectiveReach)
                {
                    triggerThisFrame = true;
                    _navGapJumpCorner = corner;
                }
            }
        }

        if (triggerThisFrame)
        {
            _navWantsJumpGap = true;
            _navGapJumpUntil = UnityEngine.Time.time + NavMeshRepathInterval;
        }
        else if (UnityEngine.Time.time > _navGapJumpUntil)
        {
            _navWantsJumpGap = false;
        }
    }

    /// <summary>
    /// Rotates the preferred heading through evenly spaced yaws (at least 6 samples) and scores
    /// each one. The score is physical clearance times BotSeparationRadius, plus alignment times
    /// StopDistance, plus a NavMesh term. Returns the best direction only if its score exceeds
    /// 0.45, otherwise zero.
    /// </summary>
    private Vector3 FindBestOpenDirection(Vector3 preferredDir, int samples)
    {
        preferredDir.y = 0f;
        if (preferredDir.sqrMagnitude < 0.01f)
            preferredDir = transform.forward;
        preferredDir.Normalize();

        float bestScore = float.MinValue;
        Vector3 bestDir = Vector3.zero;
        int count = Mathf.Max(6, samples);

        for (int i = 0; i < count; i++)
        {
            float yaw = (360f / count) * i;
            Vector3 candidate = Quaternion.Euler(0f, yaw, 0f) * preferredDir;

            float clearance = ProbeDirectionClearance(candidate);
            float align = Vector3.Dot(candidate, preferredDir);

            float navDirScore = 0f;
            Vector3 from = transform.position;
            if (UnityEngine.AI.NavMesh.SamplePosition(from, out UnityEngine.AI.NavMeshHit navFromHit, NavSampleRadius(), NavFilterAllAreas()))
                from = navFromHit.position;

            Vector3 probeTo = from + candidate * FollowStopDistance;
            // The NavMesh term is -10 when no mesh lies within 0.6 of the probe end. It is
            // FollowStopDistance for a clear ray and 1.4 plus the distance for a ray that stops
            // beyond 0.9. It is 1.2 when the ray stops sooner but floor lies near the end, and -10
            // otherwise.
            if (!UnityEngine.AI.NavMesh.SamplePosition(probeTo, out UnityEngine.AI.NavMeshHit probeHit, 0.6f, NavFilterAllAreas()))
            {
                navDirScore = -10f;
            }
            else if (!UnityEngine.AI.NavMesh.Raycast(from, probeTo, out UnityEngine.AI.NavMeshHit rayHit, NavFilterAllAreas()))
            {
                navDirScore = FollowStopDistance;
            }
            else if (rayHit.distance > 0.9f)
            {
                navDirScore = 1.4f + rayHit.distance;
            }
            else if (UnityEngine.AI.NavMesh.SamplePosition(probeTo, out UnityEngine.AI.NavMeshHit targetFloor, NavSampleRadius(), NavFilterAllAreas()))
            {
                navDirScore = 1.2f;
            }
            else
            {
                navDirScore = -10f;
            }

            float score = clearance * BotSeparationRadius + align * StopDistance + navDirScore;

            if (score > bestScore)
            {
                bestScore = score;
                bestDir = candidate;
            }
        }

        return bestScore > 0.45f ? bestDir.normalized : Vector3.zero;
    }

    /// <summary>
    /// Reports how far a sphere travels from about hip height before it hits the line-of-sight
    /// mask. It reports 5 when nothing is hit and 0 for a zero-length direction.
    /// </summary>
    private float ProbeDirectionClearance(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f)
            return 0f;
        dir.Normalize();

        Vector3 origin = transform.position + Vector3.up * 0.85f;
        int mask = GetLosMask();
        const float probeMax = 5f;

        if (!Physics.SphereCast(origin, WallProbeRadius, dir, out RaycastHit hit, probeMax, mask, QueryTriggerInteraction.Ignore))
            return probeMax;

        return Mathf.Max(0f, hit.distance);
    }

    private bool IsDirectionClear(Vector3 dir)
    {
        return ProbeDirectionClearance(dir) >= NavInteriorBiasMax;
    }

    /// <summary>
    /// Treats horizontal gaps under 0.75 units as clear. Otherwise a sphere cast runs the full
    /// distance, and any hit within minClearance of the end still counts as clear. With a distance
    /// of 10 and minClearance of 1, a hit at 9.2 passes.
    /// </summary>
    private bool IsDirectPathClear(Vector3 from, Vector3 to, float minClearance)
    {
        Vector3 delta = to - from;
        delta.y = 0f;
        float dist = delta.magnitude;
        if (dist < 0.75f) return true;
        if (dist < 0.01f)
            return true;

        Vector3 dir = delta / dist;
        Vector3 origin = from + Vector3.up * 0.85f;
        int mask = GetLosMask();

        // Same small sphere as navmesh steer probes.
        if (!Physics.SphereCast(origin, WallProbeRadius, dir, out RaycastHit hit, dist, mask, QueryTriggerInteraction.Ignore))
            return true;

        return hit.distance >= dist - minClearance;
    }

    /// <summary>
    /// Picks a teammate to follow. The nearest human within 52 units (2704 squared) is preferred
    /// over the nearest bot within 39 units (1521 squared), whatever their distances. Candidates
    /// come first from the network player list, where a positive ID counts as human, then from the
    /// cached live stats.
    /// </summary>
    private Transform FindAllyFollowTarget()
    {
        Transform bestHuman = null;
        float bestHumanDist = 2704f;
        Transform bestBot = null;
        float bestBotDist = 1521f;

        Vector3 myPos = transform.position;

        void Consider(Transform tr, bool isHuman)
        {
            // Rejects missing, dead or spawn-protected targets and this bot's own object. A client
            // bot whose view is owned by this bot's ID is also rejected.
            if (tr == null || !IsLiveTransform(tr) || tr.gameObject == gameObject)
                return;

            PlayerStats trStats = tr.GetComponent<PlayerStats>()
                ?? tr.GetComponentInChildren<PlayerStats>();
            if (trStats != null && trStats.IsClientBot)
            {
                NetworkView trView = trStats.PlayerPhotonView ?? trStats.GetComponent<NetworkView>();
                if (trView != null && trView.ownerId == BotPlayerId)
                    return;
            }

            float d = (tr.position - myPos).sqrMagnitude;
            if (isHuman)
            {
                if (d < bestHumanDist)
                {
                    bestHumanDist = d;
                    bestHuman = tr;
                }
            }
            else if (d < bestBotDist)
            {
                bestBotDist = d;
                bestBot = tr;
            }
        }

        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            MultiplayerPlayer p = kv.Value;
            if (p == null || p.ID == BotPlayerId || p.IsInactive)
                continue;
            if (p.GetTeam() != BotTeam)
                continue;

            bool playerIsHuman = p.ID > 0;
            Consider(ResolvePlayerTransform(p), playerIsHuman);
        }

        foreach (PlayerStats ps in BotNavSync.GetCachedLivePlayerStats())
        {
            if (ps == null || ps.gameObject == gameObject)
                continue;
            if (!ps.isAlive || ps.PlayerTeam != BotTeam)
                continue;
            bool isHumanAlly = !ps.IsClientBot
                && ps.PlayerPhotonView != null
                && ps.PlayerPhotonView.ownerId > 0;
            // Client bots from the stats list are skipped. A non-bot without a positive owner ID
            // still enters, as a bot candidate.
            if (!isHumanAlly && ps.IsClientBot)
                continue;
            Consider(ps.transform, isHumanAlly);
        }

        return bestHuman != null ? bestHuman : bestBot;
    }

    /// <summary>
    /// Chooses a visible enemy, trying the sources in a fixed order until one gives a result. The
    /// order is the team's unexpired reload-cover target, the nearest visible enemy in the cached
    /// stats, the nearest enemy with sight in smart-recovery mode, the nearest visible enemy in the
    /// network player list, and finally the proximity search.
    /// </summary>
    private Transform FindChaseTarget()
    {
        Transform best = null;
        float bestSqr = float.MaxValue;

        Vector3 myPos = transform.position;
        Vector3 eye = myPos + Vector3.up * 1.5f;

        if (_reloadCoverTargets.TryGetValue(BotTeam, out Transform sharedCover)
            && _reloadCoverTargetUntil.TryGetValue(BotTeam, out float sharedCoverUntil)
            && Time.time <= sharedCoverUntil
            && IsLiveTransform(sharedCover)
            && BotSeesTarget(eye, sharedCover))
        {
            return sharedCover;
        }

        // A team's reload-cover entry is removed once it has no expiry, has expired or points at a
        // target that is no longer live. A target that is merely out of sight keeps its entry.
        if (_reloadCoverTargets.ContainsKey(BotTeam)
            && (!_reloadCoverTargetUntil.TryGetValue(BotTeam, out float staleUntil)
                || Time.time > staleUntil
                || !IsLiveTransform(sharedCover)))
        {
            _reloadCoverTargets.Remove(BotTeam);
            _reloadCoverTargetUntil.Remove(BotTeam);
        }

        PlayerStats[] liveStats = BotNavSync.GetCachedLivePlayerStats();
        foreach (PlayerStats ps in liveStats)
        {
            if (!IsValidEnemyStats(ps))
                continue;
            if (ps.gameObject == gameObject)
                continue;

            NetworkView psView = ps.PlayerPhotonView != null
                ? ps.PlayerPhotonView
                : ps.GetComponent<NetworkView>();
            if (psView == null || psView.ownerId == BotPlayerId)
                continue;

            // The owner's network team is used when there is an owner, with the stats' own team as
            // the fallback.
            MultiplayerTeams.Team enemyTeam = psView.owner != null
                ? psView.owner.GetTeam()
                : ps.PlayerTeam;

            if (enemyTeam == MultiplayerTeams.Team.NotPlaying || enemyTeam == BotTeam)
                continue;

            Transform tr = ps.transform;
            if (!BotSeesTarget(eye, tr))
                continue;

            float sqr = (tr.position - myPos).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = tr;
            }
        }

        if (best != null)
            return best;

        if (best == null && UsesSmartNavRecovery())
        {
            Transform directEnemy = FindNearestEnemyWithLos(myPos);
            if (directEnemy != null)
                return directEnemy;
        }

        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            MultiplayerPlayer p = kv.Value;
            if (p == null || p.ID == BotPlayerId)
                continue;

            if (!IsEligibleCombatTarget(p))
                continue;

            MultiplayerTeams.Team indexedTeam = p.GetTeam();
            if (indexedTeam == MultiplayerTeams.Team.NotPlaying || indexedTeam == BotTeam)
                continue;

            Transform tr = ResolvePlayerTransform(p);
            if (tr == null || !IsLiveTransform(tr))
                continue;

            if (!BotSeesTarget(eye, tr))
                continue;

            float sqr = (tr.position - myPos).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = tr;
            }
        }

        if (best == null)
        {
            Transform nearEnemy = FindProximityEnemy(myPos);
            if (nearEnemy != null && BotSeesTarget(eye, nearEnemy))
                best = nearEnemy;
        }

        return best;
    }

    /// <summary>
    /// Returns the nearest eligible, live, visible enemy in the network player list within 105
    /// units. Returns null when there is none.
    /// </summary>
    private Transform FindProximityEnemy(Vector3 myPos)
    {
        Transform best = null;
        const float bestMaxSqr = 105f * 105f; // AI detection range
        float bestSqr = bestMaxSqr;

        Vector3 eye = myPos + Vector3.up * 1.5f;
        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            MultiplayerPlayer p = kv.Value;
            if (p == null || p.ID == BotPlayerId)
                continue;
            if (!IsEligibleCombatTarget(p))
                continue;

            MultiplayerTeams.Team indexedTeam = p.GetTeam();
            if (indexedTeam == MultiplayerTeams.Team.NotPlaying || indexedTeam == BotTeam)
                continue;

            Transform tr = ResolvePlayerTransform(p);
            if (tr == null || !IsLiveTransform(tr))
                continue;

            if (!BotSeesTarget(eye, tr))
                continue;

            float sqr = (tr.position - myPos).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = tr;
            }
        }

        return best;
    }

    /// <summary>
    /// Same filters as FindProximityEnemy, but skips the sight ray for anyone no nearer than the
    /// current best, which saves casts.
    /// </summary>
    private Transform FindNearestEnemyWithLos(Vector3 myPos)
    {
        Vector3 eye = myPos + Vector3.up * 1.5f;
        Transform best = null;
        const float bestMaxSqr = 105f * 105f;
        float bestSqr = bestMaxSqr;

        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            MultiplayerPlayer p = kv.Value;
            if (p == null || p.ID == BotPlayerId)
                continue;
            if (!IsEligibleCombatTarget(p))
                continue;

            MultiplayerTeams.Team indexedTeam = p.GetTeam();
            if (indexedTeam == MultiplayerTeams.Team.NotPlaying || indexedTeam == BotTeam)
                continue;

            Transform tr = ResolvePlayerTransform(p);
            if (tr == null || !IsLiveTransform(tr))
                continue;

            float sqr = (tr.position - myPos).sqrMagnitude;
            if (sqr >= bestSqr)
                continue;

            if (!BotSeesTarget(eye, tr))
                continue;

            bestSqr = sqr;
            best = tr;
        }

        return best;
    }

    private static PlayerStats[] GetFallbackPlayerStats()
    {
        return BotNavSync.GetCachedLivePlayerStats();
    }

    private static bool IsLiveCombatant(MultiplayerPlayer p)
    {
        Transform tr = ResolvePlayerTransform(p);
        return IsLiveTransform(tr);
    }

    /// <summary>
    /// Looks for PlayerStats on the transform, then its children, then its parents. The transform
    /// is live only when those stats show a living, unprotected player with health above zero.
    /// </summary>
    private static bool IsLiveTransform(Transform tr)
    {
        if (tr == null)
            return false;
        PlayerStats ps = tr.GetComponent<PlayerStats>()
            ?? tr.GetComponentInChildren<PlayerStats>()
            ?? tr.GetComponentInParent<PlayerStats>();
        return IsValidEnemyStats(ps);
    }

    private static bool IsValidEnemyStats(PlayerStats ps)
    {
        if (ps == null)
            return false;
        if (!ps.isAlive)
            return false;
        if (ps.PlayerHealth <= 0)
            return false;
        if (ps.IsSpawnProtected)
            return false;
        return true;
    }

    /// <summary>
    /// Null players and negative IDs count as bots. Otherwise an "isBot" property decides: a bool
    /// is used directly, and a string counts only as "True", "true" or "1". Without the property
    /// the result is false.
    /// </summary>
    private static bool IsBotPlayer(MultiplayerPlayer p)
    {
        if (p == null)
            return true;
        if (p.ID < 0)
            return true;
        if (p.CustomProperties != null && p.CustomProperties.ContainsKey("isBot"))
        {
            object val = p.CustomProperties["isBot"];
            if (val is bool b)
                return b;
            string s = val?.ToString();
            return s == "True" || s == "true" || s == "1";
        }

        return false;
    }

    /// <summary>
    /// Sight fails when smoke covers the segment. Points under 0.05 apart see each other. Otherwise
    /// the ray is clear if it hits nothing on the line-of-sight mask, or if what it hits is the
    /// target, one of its children or one of its parents.
    /// </summary>
    private static bool HasLineOfSightFast(Vector3 from, Vector3 to, Transform targetRoot)
    {
        if (targetRoot == null) return false;
        if (PlayerStats.IsSmokeBlockingSegment(from, to)) return false;

        Vector3 delta = to - from;
        float dist = delta.magnitude;
        if (dist < 0.05f)
            return true;

        Vector3 dir = delta / dist;
        int mask = GetLosMask();

        if (!Physics.Raycast(from, dir, out RaycastHit hit, dist, mask, QueryTriggerInteraction.Ignore))
            return true;

        if (hit.collider == null)
            return true;

        Transform hitTransform = hit.transform;
        if (hitTransform == null || targetRoot == null)
            return false;

        if (hitTransform == targetRoot)
            return true;

        if (hitTransform.IsChildOf(targetRoot))
            return true;

        if (targetRoot.IsChildOf(hitTransform))
            return true;

        return false;
    }

    private bool BotSeesTarget(Vector3 eye, Transform target)
    {
        if (target == null) return false;
        if (IsFlashBlinded()) return false;
        // Aims at BotAimHeight above the target's root and gives up beyond 105 units or while the
        // bot is flash-blinded.
        Vector3 targetPoint = target.position + Vector3.up * BotAimHeight;
        if (Vector3.Distance(eye, targetPoint) > 105f) return false;
        return HasLineOfSightFast(eye, targetPoint, target);
    }

    /// <summary>
    /// Maps a network player to its root transform. A GameObject tag wins and refreshes the cache.
    /// Next comes a cached entry, which a destroyed object fails since it compares equal to null.
    /// Otherwise the network objects are scanned for a view owned by the player. A failed scan
    /// returns null and blocks rescans for NavMeshRepathInterval seconds.
    /// </summary>
    private static Transform ResolvePlayerTransform(MultiplayerPlayer player)
    {
        if (player == null)
            return null;

        GameObject tagObj = player.TagObject as GameObject;
        if (tagObj != null)
        {
            Transform rootFromTag = tagObj.transform;
            _playerTransformCache[player.ID] = rootFromTag;
            return rootFromTag;
        }

        if (_playerTransformCache.TryGetValue(player.ID, out Transform cached)
            && cached != null)
            return cached;

        if (_playerTransformRetryAt.TryGetValue(player.ID, out float retryAt)
            && Time.time < retryAt)
            return null;

        foreach (GameObject go in MultiplayerNetwork.networkObjects.Values)
        {
            if (go == null)
                continue;
            NetworkView nv = go.GetComponent<NetworkView>();
            if (nv != null && nv.ownerId == player.ID)
            {
                Transform root = go.transform;
                _playerTransformCache[player.ID] = root;
                return root;
            }
        }

        _playerTransformRetryAt[player.ID] = Time.time + NavMeshRepathInterval;
        return null;
    }

    /// <summary>
    /// Public pass-throughs let other components reuse these path, liveness, sight, eye and
    /// follow-goal checks without any change in behaviour.
    /// </summary>
    public bool IsDirectPathClearPublic(Vector3 from, Vector3 to, float minClearance)
        => IsDirectPathClear(from, to, minClearance);

    public bool IsLiveTransformPublic(Transform tr) => IsLiveTransform(tr);

    public bool BotSeesTargetPublic(Vector3 eye, Transform target) => BotSeesTarget(eye, target);

    public Vector3 GetEyePositionPublic() => GetEyePosition();

    public Vector3 ComputeAllyFollowGoalPublic(Transform ally, out float stopDist) => ComputeAllyFollowGoal(ally, out stopDist);
}
