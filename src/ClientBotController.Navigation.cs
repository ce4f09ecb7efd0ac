/*
 * Turns raw world goals into steering points for a bot on the Unity NavMesh, then turns those
 * points into movement input. Goals are snapped onto the mesh, and paths are calculated either by
 * an enabled NavMeshAgent or by hand into a shared NavMeshPath. The hand-built path is walked
 * corner by corner, cutting corners where the straight line is clear and stopping before jump
 * links. Several fields are shared between the move-point methods: _navPath, _navCornerIndex,
 * _navPathTimer, _navPathGoal and the gap-jump and link flags. ApplyNavAgentMovement reads the
 * agent's desired velocity, mixes in spacing from nearby live players and writes the result to
 * _movement. While the agent sits on an off-mesh link, UpdateBotNavLinkTraversal moves the
 * transform itself along an arc.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using System;
using UnityEngine;
using UnityEngine.AI;

public partial class ClientBotController : MonoBehaviour
{
    /// <summary>True if NavMesh has a path from here toward the raw world goal.</summary>
    public bool CanReachNavGoal(Vector3 rawGoal) => HasUsableNavPath(rawGoal);

    /// <summary>
    /// Snaps both ends onto the mesh, calculates a path into the reused _goalResolvePath and
    /// reports its last corner. Path status is not checked, so for a partial path the endpoint can
    /// stop short of the goal. On any failure the method returns false and endpoint stays
    /// Vector3.zero.
    /// </summary>
    public bool TryGetNavPathEndpoint(Vector3 rawGoal, out Vector3 endpoint)
    {
        endpoint = Vector3.zero;
        var origin = transform.position;
        // If no mesh point lies within the sample radius, the raw transform position is used as
        // the path origin.
        if (NavMesh.SamplePosition(origin, out var oh, NavSampleRadius(), NavFilterAllAreas()))
            origin = oh.position;
        var goal = SnapGoalToNavMesh(rawGoal);
        // SnapGoalToNavMesh returns Vector3.zero as its "no mesh point" result, so any snapped
        // goal within 0.1 units of the world origin is treated as a failure too.
        if (goal.sqrMagnitude < 0.01f)
            return false;
        // The path object is allocated once and reused, and HasUsableNavPath shares it, so its
        // corners are only valid until the next call to either method.
        _goalResolvePath ??= new NavMeshPath();
        if (!NavMesh.CalculatePath(origin, goal, NavFilterAllAreas(), _goalResolvePath))
            return false;
        if (_goalResolvePath.corners == null || _goalResolvePath.corners.Length < 2)
            return false;
        endpoint = _goalResolvePath.corners[_goalResolvePath.corners.Length - 1];
        return endpoint.sqrMagnitude > 0.01f;
    }

    /// <summary>
    /// Produces the mesh point the bot should actually move to. In TDM games outside bomb-bot
    /// sessions, ApplyTdmRoutedGoal first rewrites the goal for the given slot. The path is
    /// calculated into the same _navPath that GetNavMeshMovePoint walks, and _navCornerIndex and
    /// _navPathTimer are left unchanged.
    /// </summary>
    public bool TryResolveNavMoveGoal(Vector3 rawGoal, int slot, out Vector3 navGoal)
    {
        var goal = rawGoal;
        if (!IsBombBotSession()
            && GameManager.instance != null
            && GameManager.instance.IsTdmGameMode())
            ApplyTdmRoutedGoal(slot, ref goal);
        navGoal = SnapGoalToNavMesh(goal);
        // When the goal cannot be snapped, callers still get a hold point (the bot's own nearest
        // mesh position, or zero if it has none) together with false.
        if (navGoal.sqrMagnitude < 0.01f)
        {
            if (NavMesh.SamplePosition(transform.position, out var here, NavSampleRadius(), NavFilterAllAreas()))
                navGoal = here.position;
            else
                navGoal = Vector3.zero;
            return false;
        }

        var origin = transform.position;
        if (NavMesh.SamplePosition(origin, out var originHit, NavSampleRadius(), NavFilterAllAreas()))
            origin = originHit.position;

        _navPath ??= new NavMeshPath();
        var pathOk = NavMesh.CalculatePath(origin, navGoal, NavFilterAllAreas(), _navPath)
            && _navPath.corners != null
            && _navPath.corners.Length >= 2;
        if (pathOk)
        {
            // With smart recovery on, a partial path only passes if it ends within 14 units of the
            // goal. Otherwise any complete or partial path is accepted.
            pathOk = UsesSmartNavRecovery()
                ? IsBombNavPathAcceptable(_navPath, navGoal)
                : IsUsableNavPathStatus(_navPath.status);
        }

        if (!pathOk)
            return false;

        // A partial path cannot reach navGoal, so the goal is swapped for a path corner that makes
        // progress toward it.
        if (UsesSmartNavRecovery() && _navPath.status == NavMeshPathStatus.PathPartial)
            navGoal = PickBombPathProgressCorner(origin, _navPath, navGoal);

        return true;
    }

    /// <summary>
    /// Corner 1 is the baseline. A later corner replaces it only if it is at least 2 units from
    /// `from` (squared distance 4) and farther than the current best. For example, corners at
    /// distances 1.0, 1.5 and 5.0 give: 1.5 is skipped because 2.25 &lt; 4, and 5.0 wins. If corner
    /// 1 is the only candidate and lies within 0.35 units, the fallback is returned instead.
    /// </summary>
    static Vector3 PickBombPathProgressCorner(Vector3 from, NavMeshPath path, Vector3 fallback)
    {
        if (path?.corners == null || path.corners.Length < 2)
            return fallback;

        var best = path.corners[1];
        float bestSq = (from - best).sqrMagnitude;
        for (int i = 2; i < path.corners.Length; i++)
        {
            var c = path.corners[i];
            float sq = (from - c).sqrMagnitude;
            if (sq < 4f || sq <= bestSq)
                continue;
            bestSq = sq;
            best = c;
        }

        // bestSq is 4 or more only when some corner beyond corner 1 was chosen, or when corner 1
        // itself is at least 2 units away.
        if (bestSq >= 4f)
            return best;
        // A corner 0.3 units away (0.09 ≤ 0.1225) is treated as already reached, so the original
        // goal is used instead.
        if (bestSq <= 0.35f * 0.35f)
            return fallback;
        return best;
    }

    /// <summary>Reset path cache; rate-limited unless immediate (use immediate after goal switch).</summary>
    public void ForceNavRepath(bool immediate = false)
    {
        // A non-immediate request inside the cooldown window is dropped. An accepted request
        // pushes _forceRepathAt forward by ForceRepathCooldownSec.
        if (!immediate)
        {
            float now = Time.time;
            if (now < _forceRepathAt)
                return;
            _forceRepathAt = now + ForceRepathCooldownSec;
        }

        ResetNavPath();
        // Setting the timer to zero makes the `now >= _navPathTimer` checks in both move-point
        // methods trigger a new path on their next call.
        _navPathTimer = 0f;
        _navWantsJumpGap = false;
        _stableMoveDir = Vector3.zero;
        _stableMoveDirUntil = 0f;
    }

    /// <summary>
    /// Runs only with smart recovery on. Three fallbacks are tried in order: an interior point away
    /// from the nearest mesh edge, a slide point along the edge toward navTarget, and then an open
    /// direction searched from the bot's forward. Each candidate is flattened to horizontal and
    /// normalized, and it is rejected if it lies within 0.1 units.
    /// </summary>
    bool TryRecoverStuckDirection(Vector3 navTarget, out Vector3 worldDir)
    {
        worldDir = Vector3.zero;
        if (!UsesSmartNavRecovery())
            return false;

        // The session brain is notified before any direction is searched, so it hears about the
        // stuck bot even when this method returns false.
        if (IsBombBotSession())
            BombBotBrain.NotifyBotStuck(this);
        else if (IsTdmBotSession())
            TdmBotBrain.NotifyBotStuck(this);

        if (TryGetNavInteriorRecoveryPoint(out var interior))
        {
            worldDir = interior - transform.position;
            worldDir.y = 0f;
            if (worldDir.sqrMagnitude > 0.01f)
            {
                worldDir.Normalize();
                return true;
            }
        }

        if (TryGetNavEdgeSlidePoint(navTarget, out var slide))
        {
            worldDir = slide - transform.position;
            worldDir.y = 0f;
            if (worldDir.sqrMagnitude > 0.01f)
            {
                worldDir.Normalize();
                return true;
            }
        }

        var openDir = FindBestOpenDirection(transform.forward, 18);
        if (openDir.sqrMagnitude > 0.01f)
        {
            worldDir = openDir;
            return true;
        }

        return false;
    }

    /// <summary>
    /// _navPath is kept, but the cleared goal and expired timer make GetNavMeshMovePoint rebuild
    /// it, and the rebuild sets the index back to 1.
    /// </summary>
    void ResetNavPath()
    {
        _navCornerIndex = 0;
        _navPathTimer = 0f;
        _navPathGoal = Vector3.zero;
    }

    /// <summary>
    /// Uses the same snapping as TryGetNavPathEndpoint and requires only a path of at least two
    /// corners. CalculatePath also succeeds for partial paths, so a goal counts as reachable even
    /// when the path ends short of it.
    /// </summary>
    bool HasUsableNavPath(Vector3 rawGoal)
    {
        var origin = transform.position;
        if (NavMesh.SamplePosition(origin, out var oh, NavSampleRadius(), NavFilterAllAreas()))
            origin = oh.position;
        var goal = SnapGoalToNavMesh(rawGoal);
        if (goal.sqrMagnitude < 0.01f)
            return false;
        _goalResolvePath ??= new NavMeshPath();
        if (!NavMesh.CalculatePath(origin, goal, NavFilterAllAreas(), _goalResolvePath))
            return false;
        return _goalResolvePath.corners != null && _goalResolvePath.corners.Length >= 2;
    }

    static bool IsUsableNavPathStatus(NavMeshPathStatus status)
        => status == NavMeshPathStatus.PathComplete || status == NavMeshPathStatus.PathPartial;

    /// <summary>
    /// A complete path is always acceptable. A partial one passes only if its last corner is within
    /// 14 units of the goal: an end 10 units away gives 100 &lt; 196 and passes, while one 15 units
    /// away gives 225 and fails.
    /// </summary>
    bool IsBombNavPathAcceptable(NavMeshPath path, Vector3 goal)
    {
        if (path?.corners == null || path.corners.Length < 2)
            return false;
        if (!IsUsableNavPathStatus(path.status))
            return false;
        // With smart recovery off, this gives the same result as IsUsableNavPathStatus.
        if (!UsesSmartNavRecovery())
            return true;
        if (path.status == NavMeshPathStatus.PathComplete)
            return true;
        var end = path.corners[path.corners.Length - 1];
        const float maxPartialError = 14f;
        return (end - goal).sqrMagnitude < maxPartialError * maxPartialError;
    }

    void AdvanceNavCornerIfStuck()
    {
        // The stuck count always rises, but the corner index never moves past the last corner. In
        // agent mode GetNavAgentMovePoint overwrites the index on each call anyway.
        _consecutiveStuckCount++;
        if (_navPath?.corners != null && _navCornerIndex < _navPath.corners.Length - 1)
            _navCornerIndex++;
    }

    /// <summary>
    /// Tries the normal sample radius first and the wide one second. A zero result means both
    /// attempts failed, or the input itself was zero.
    /// </summary>
    Vector3 SnapGoalToNavMesh(Vector3 raw)
    {
        if (raw.sqrMagnitude < 0.01f)
            return Vector3.zero;

        var onMesh = SnapNavWithAgentClearance(raw, NavSampleRadius());
        if (onMesh.sqrMagnitude > 0.01f)
            return onMesh;
        return SnapNavWithAgentClearance(raw, NavSampleRadiusWide());
    }

    /// <summary>
    /// Gives this frame's steering point, or Vector3.zero when there is none. Checks run in order:
    /// an active jump-link landing, then the NavMeshAgent if enabled, then the hand-walked
    /// _navPath.
    /// </summary>
    Vector3 GetNavMeshMovePoint(Vector3 goal)
    {
        if (_traversingNavJumpLink)
        {
            var toLanding = _activeNavJumpLanding - transform.position;
            toLanding.y = 0f;
            // The landing radius is at least 1.1 units: an agent radius of 0.5 gives 1.1, and a
            // radius of 0.7 gives 1.4. Until the bot is grounded inside that radius, it keeps
            // being sent to the landing point.
            float landR = Mathf.Max(1.1f, NavAgentRadius() * 2f);
            if (_controller != null && _controller.isGrounded && toLanding.sqrMagnitude <= landR * landR)
            {
                // CompleteOffMeshLink is only called while the agent is still on the link. After
                // the flags are cleared, normal steering continues in the same call.
                if (_navAgent != null && _navAgent.enabled && _navAgent.isOnOffMeshLink)
                    _navAgent.CompleteOffMeshLink();
                _traversingNavJumpLink = false;
                _navWantsJumpGap = false;
                _navJumpIsExplicitLink = false;
            }
            else
                return _activeNavJumpLanding;
        }

        float now = Time.time;
        if (_navAgent != null && _navAgent.enabled)
            return GetNavAgentMovePoint(goal, now);

        goal = SnapGoalToNavMesh(goal);
        if (goal.sqrMagnitude < 0.01f)
            return Vector3.zero;
        // The path is rebuilt when there is no path, when the timer has expired, when the goal has
        // moved more than about 1.58 units (squared distance 2.5), or when the corners are empty
        // or all used.
        if (_navPath == null || now >= _navPathTimer || (_navPathGoal - goal).sqrMagnitude > 2.5f
            || _navPath.corners == null || _navPath.corners.Length == 0
            || _navCornerIndex >= _navPath.corners.Length)
        {
            // The timer is advanced before calculation, so a failed attempt is not retried every
            // frame merely because of the timer.
            _navPathTimer = now + NavRepathInterval();
            _navPathGoal = goal;
            _navPath ??= new NavMeshPath();
            // Corner 0 is the path start, which is the bot's own mesh position, so steering begins
            // at corner 1.
            _navCornerIndex = 1;
            Vector3 pathFrom = transform.position;
            if (NavMesh.SamplePosition(pathFrom, out var selfNm, NavSampleRadius(), NavFilterAllAreas()))
                pathFrom = selfNm.position;
            bool recalc = NavMesh.CalculatePath(pathFrom, goal, NavFilterAllAreas(), _navPath)
                && _navPath.corners != null && _navPath.corners.Length >= 2
                && IsUsableNavPathStatus(_navPath.status);
            if (UsesSmartNavRecovery())
                recalc = recalc && IsBombNavPathAcceptable(_navPath, goal);
            if (recalc)
                _navCornerIndex = 1;
            else if (NavMesh.SamplePosition(goal, out var wideHit, NavSampleRadiusWide(), NavFilterAllAreas())
                     && NavMesh.CalculatePath(pathFrom, wideHit.position, NavFilterAllAreas(), _navPath)
                     && _navPath.corners != null && _navPath.corners.Length >= 2
                     && IsUsableNavPathStatus(_navPath.status)
                     && (!UsesSmartNavRecovery() || IsBombNavPathAcceptable(_navPath, wideHit.position)))
                _navCornerIndex = 1;
            else
                return Vector3.zero;
        }

        // Each pass may advance past a reached corner and then re-check the next one within the
        // same call.
        while (_navCornerIndex < _navPath.corners.Length)
        {
            Vector3 from = transform.position;
            if (NavMesh.SamplePosition(from, out var selfHit, NavSampleRadius(), NavFilterAllAreas()))
                from = selfHit.position;

            // Searches from the farthest corner backward for the first corner the bot can reach in
            // a straight, unblocked line on the mesh (NavMesh.Raycast returns true when blocked).
            // Corner ranges that contain a jump-link segment are skipped, so a jump is never cut.
            // For example, with index 1 and five corners, it tries j = 4, then 3, then 2.
            for (int j = _navPath.corners.Length - 1; j > _navCornerIndex; j--)
            {
                bool blocked = false;
                for (int i = _navCornerIndex; i < j; i++)
                {
                    if (TryGetJumpLinkLanding(_navPath.corners[i], _navPath.corners[i + 1], out _))
                    {
                        blocked = true;
                        break;
                    }
                }
                if (blocked)
                    continue;

                var direct = _navPath.corners[j];
                if (!NavMesh.Raycast(from, direct, out _, NavFilterAllAreas()))
                {
                    _navCornerIndex = j;
                    break;
                }
            }

            var corner = _navPath.corners[_navCornerIndex];
            Vector3 toCorner = corner - transform.position;
            toCorner.y = 0f;

            Vector3 landing = Vector3.zero;
            // When the segment leaving this corner is a jump link, the take-off and landing points
            // are recorded and a gap jump is requested for 0.5 seconds. Otherwise
            // DetectNavGapToCorner decides whether a gap jump is needed.
            bool hasLinkTarget = _navCornerIndex + 1 < _navPath.corners.Length
                && TryGetJumpLinkLanding(corner, _navPath.corners[_navCornerIndex + 1], out landing);
            if (hasLinkTarget)
            {
                _navWantsJumpGap = true;
                _navGapJumpUntil = now + 0.5f;
                _navGapJumpCorner = corner;
                _navGapJumpLanding = landing;
                _navJumpIsExplicitLink = true;
            }
            else
            {
                _navJumpIsExplicitLink = false;
                DetectNavGapToCorner(corner);
            }

            // The reach radius is at least 0.85 units and is measured horizontally. A reached
            // take-off corner is returned rather than skipped, so the bot stops at the jump start.
            float reachDist = Mathf.Max(0.85f, NavAgentRadius() * 2f);
            if (toCorner.sqrMagnitude <= reachDist * reachDist)
            {
                if (hasLinkTarget)
                    return corner;
                _navCornerIndex++;
                continue;
            }

            // Searches around the corner within three agent radii for a point with clearance, and
            // falls back to the raw corner if none is found.
            Vector3 clearanceCorner = SnapNavWithAgentClearance(corner, NavAgentRadius() * 3f);
            if (clearanceCorner.sqrMagnitude > 0.01f)
                return clearanceCorner;
            return corner;
        }

        // All corners have been consumed, so the bot heads to the final corner until it is within
        // the radius test.
        if (_navPath.corners != null && _navPath.corners.Length > 0)
        {
            var end = _navPath.corners[_navPath.corners.Length - 1];
            Vector3 toEnd = end - transform.position;
            toEnd.y = 0f;
            if (toEnd.sqrMagnitude > NavAgentRadius() * 0.7f)
            {
                Vector3 clearanceEnd = SnapNavWithAgentClearance(end, NavAgentRadius() * 3f);
                if (clearanceEnd.sqrMagnitude > 0.01f)
                    return clearanceEnd;
                return end;
            }
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Expects a non-null, enabled agent. While the agent is on an off-mesh link, the link's start
    /// and end are published into the gap-jump fields for one second, and the method returns the
    /// landing point if traversal has begun or the take-off point if not.
    /// </summary>
    Vector3 GetNavAgentMovePoint(Vector3 goal, float now)
    {
        if (_navAgent.isOnOffMeshLink)
        {
            var linkData = _navAgent.currentOffMeshLinkData;
            if (!linkData.valid)
                return Vector3.zero;

            _navGapJumpCorner = linkData.startPos;
            _navGapJumpLanding = linkData.endPos;
            _navJumpIsExplicitLink = true;
            _navWantsJumpGap = true;
            _navGapJumpUntil = now + 1f;
            _navPath = _navAgent.path;
            _navPathGoal = goal;
            return _traversingNavJumpLink ? _navGapJumpLanding : _navGapJumpCorner;
        }

        if (!_navAgent.isOnNavMesh)
            return Vector3.zero;

        // _navRequestedGoal holds the raw, unsnapped goal, so this compares raw goal to raw goal
        // using the same 2.5 squared-distance threshold.
        bool goalChanged = (_navRequestedGoal - goal).sqrMagnitude > 2.5f;
        // A destination is only sent when no path is pending and the agent has no path, the goal
        // has moved, or the repath timer has expired. This keeps the agent from restarting path
        // computation every frame.
        if (!_navAgent.pathPending && (!_navAgent.hasPath || goalChanged || now >= _navPathTimer))
        {
            Vector3 requestedGoal = SnapGoalToNavMesh(goal);
            if (requestedGoal.sqrMagnitude < 0.01f)
                return Vector3.zero;

            _navPathTimer = now + NavRepathInterval();
            _navPathGoal = requestedGoal;
            // ResetPath clears hasPath, so on failure the next call attempts SetDestination again.
            if (!_navAgent.SetDestination(requestedGoal))
            {
                _navAgent.ResetPath();
                _navPath = null;
                return Vector3.zero;
            }
            _navRequestedGoal = goal;
        }

        // While the path is still computing, the agent's current steering target is used if it is
        // more than 0.2 units away.
        if (_navAgent.pathPending)
        {
            _navPath = _navAgent.path;
            Vector3 pendingSteer = _navAgent.steeringTarget;
            return (pendingSteer - transform.position).sqrMagnitude > 0.04f ? pendingSteer : Vector3.zero;
        }

        if (!_navAgent.hasPath || !IsUsableNavPathStatus(_navAgent.pathStatus))
        {
            _navPath = null;
            return Vector3.zero;
        }

        _navPath = _navAgent.path;
        if (_navPath == null || _navPath.corners == null || _navPath.corners.Length == 0)
            return Vector3.zero;

        // The index is pinned to the first real corner (or to 0 for a one-corner path), so
        // GetNavPathSteerPoint starts walking from there.
        _navCornerIndex = Mathf.Min(1, _navPath.corners.Length - 1);

        Vector3 steer = _navAgent.steeringTarget;
        if ((steer - transform.position).sqrMagnitude > 0.04f)
            return steer;

        // When the steering target is within 0.2 units, the caller's raw goal is returned.
        return goal;
    }

    bool HasActiveBotNavAgent()
    {
        return _navAgent != null && _navAgent.enabled && _navAgent.isOnNavMesh;
    }

    /// <summary>
    /// Sums pushes away from each other live player within 1.35 units horizontally, weighted by (1
    /// - d / BotSeparationRadius) squared. At half the radius, for example, the weight is 0.25.
    /// This bot is skipped both by GameObject and by owner id.
    /// </summary>
    Vector3 GetBotSeparationVelocity(out float urgency)
    {
        urgency = 0f;
        var push = Vector3.zero;
        float nearestDistance = BotSeparationRadius;
        Vector3 nearestPush = Vector3.zero;
        int nearestPlayerId = int.MinValue;
        const float maxContactSqr = 1.35f * 1.35f;

        foreach (var other in BotNavSync.GetCachedLivePlayerStats())
        {
            if (other == null || !other.isAlive || other.PlayerHealth <= 0)
                continue;
            var otherPv = other.PlayerPhotonView != null
                ? other.PlayerPhotonView
                : other.GetComponent<NetworkView>();
            if (other.gameObject == gameObject)
                continue;
            if (otherPv != null && otherPv.ownerId == BotPlayerId)
                continue;

            var away = transform.position - other.transform.position;
            away.y = 0f;
            float sqrDistance = away.sqrMagnitude;
            if (sqrDistance >= maxContactSqr)
                continue;

            if (sqrDistance < 0.001f)
            {
                // Players standing at the same spot are separated deterministically: comparing ids
                // sends the two of them opposite ways along the x-axis.
                int separationId = otherPv != null ? otherPv.ownerId : other.GetInstanceID();
                away = Vector3.right * (BotPlayerId >= separationId ? 1f : -1f);
                sqrDistance = 0.001f;
            }

            float distance = Mathf.Sqrt(sqrDistance);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearestPush = away / distance;
                nearestPlayerId = otherPv != null ? otherPv.ownerId : other.GetInstanceID();
            }

            float weight = 1f - distance / BotSeparationRadius;
            push += (away / distance) * (weight * weight);
        }

        // When pushes cancel out, for example between two symmetric neighbours, the nearest player
        // decides. The bot backs straight away from that player inside the comfort distance, and
        // otherwise sidesteps along the tangent, with the side chosen by comparing ids.
        if (push.sqrMagnitude < 0.001f)
        {
            if (nearestPush.sqrMagnitude < 0.001f)
                return Vector3.zero;

            var tangent = Vector3.Cross(Vector3.up, nearestPush);
            float positionSign = BotPlayerId >= nearestPlayerId ? 1f : -1f;
            push = nearestDistance < BotSeparationComfortDistance
                ? nearestPush
                : tangent * positionSign;
        }

        // Urgency is 0 at BotSeparationRadius and rises to 1 at the comfort distance. An urgency
        // of 0.5 gives a force of 0.18.
        urgency = Mathf.InverseLerp(BotSeparationRadius, BotSeparationComfortDistance, nearestDistance);
        float force = Mathf.Lerp(0.04f, 0.32f, urgency);
        return push.normalized * force;
    }

    /// <summary>
    /// Sets stopping distance (at least 0.1) and speed each frame: 2.25 when crouching, 2.5 when
    /// walk-only with no target, 4.75 otherwise. The move-point methods are called for their side
    /// effects (repathing and link state) and their return values are discarded. Movement itself
    /// comes from the agent's desiredVelocity.
    /// </summary>
    void ApplyNavAgentMovement(Vector3 moveGoal, float stopDist, Transform engageTarget, Vector3 aimPoint,
        bool combatAim, bool engageHasLos)
    {
        var directDelta = moveGoal - transform.position;
        directDelta.y = 0f;
        float navDistance = directDelta.magnitude;

        _navAgent.stoppingDistance = Mathf.Max(0.1f, stopDist);
        _navAgent.speed = _botWantsCrouch
            ? 3.75f * 0.6f
            : (_botWalkOnly && engageTarget == null ? 2.5f : 4.75f);
        if (_navAgent.isOnOffMeshLink)
        {
            _navAgent.isStopped = false;
            GetNavAgentMovePoint(_navPathGoal, Time.time);
        }
        else if (navDistance <= stopDist)
        {
            _navAgent.isStopped = true;
        }
        else
        {
            _navAgent.isStopped = false;
            // With line of sight, the path is requested toward the engage target's position
            // instead of moveGoal.
            Vector3 steerGoal = engageTarget != null && engageHasLos ? engageTarget.position : moveGoal;
            GetNavMeshMovePoint(steerGoal);
        }

        var desired = _navAgent.desiredVelocity;
        // Separation is skipped while the agent is on a link or while a manual link traversal is
        // running.
        if (!_navAgent.isOnOffMeshLink && !_navLinkTraversalStarted)
        {
            if (_navAgent.isStopped)
            {
                // When stopped, leftover separation fades at 2.5 per second and no movement is
                // requested.
                _smoothedSeparationVelocity = Vector3.MoveTowards(_smoothedSeparationVelocity, Vector3.zero, 2.5f * Time.deltaTime);
                desired = Vector3.zero;
            }
            else
            {
                var targetSeparation = GetBotSeparationVelocity(out float separationUrgency);
                // A push builds up more slowly (1.2 per second) than it fades out (2.5 per
                // second), which damps jitter between neighbouring bots.
                float blendRate = targetSeparation.sqrMagnitude > 0.001f ? 1.2f : 2.5f;
                _smoothedSeparationVelocity = Vector3.MoveTowards(_smoothedSeparationVelocity, targetSeparation, blendRate * Time.deltaTime);
                if (_smoothedSeparationVelocity.sqrMagnitude > 0.001f)
                {
                    var pathDir = _navAgent.desiredVelocity;
                    // headOn is 1 when separation points straight against the path direction and 0
                    // when the two are perpendicular or aligned.
                    float headOn = pathDir.sqrMagnitude > 0.001f
                        ? Mathf.Clamp01(-Vector3.Dot(pathDir.normalized, _smoothedSeparationVelocity.normalized))
                        : 0f;

                    // Keep the routed destination steering as the priority; peer spacing
                    // supplements it and only ever slows/sidesteps the same desired velocity.
                    desired = pathDir + _smoothedSeparationVelocity * NavMeshRepathInterval;
                    if (headOn > 0f)
                    {
                        // For example, with urgency 1 and headOn 1, the path term is scaled to
                        // 0.35, separation is weighted 0.9, and a 0.3 sidestep is added.
                        // BotPlayerId parity picks the side so that two bots step opposite ways.
                        float retreat = separationUrgency * headOn * 0.65f;
                        var tangent = Vector3.Cross(Vector3.up, _smoothedSeparationVelocity.normalized);
                        tangent *= (BotPlayerId & 1) == 0 ? 1f : -1f;
                        desired = pathDir * (1f - retreat)
                            + _smoothedSeparationVelocity * Mathf.Lerp(NavMeshRepathInterval, 0.9f, separationUrgency)
                            + tangent * (0.3f * separationUrgency * headOn);
                    }

                    // The clamped result is written back into the agent's velocity, overriding the
                    // agent's own value for this frame.
                    desired = Vector3.ClampMagnitude(desired, _navAgent.speed);
                    _navAgent.velocity = desired;
                }
            }
        }
        var steerDir = _navLinkTraversalStarted ? (_navLinkTraversalEnd - transform.position) : desired;
        steerDir.y = 0f;

        if (engageTarget != null)
            RotateBotTowards(engageTarget.position - transform.position, 420f);
        else if (steerDir.sqrMagnitude > 0.01f)
            RotateBotTowards(steerDir, 300f);

        // steerDir is not normalized, so a desired velocity under 1 produces partial input. Each
        // axis is clamped to [-1, 1].
        Vector3 local = transform.InverseTransformDirection(steerDir);
        _movement.BotMoveInputX = Mathf.Clamp(local.x, -1f, 1f);
        _movement.BotMoveInputY = Mathf.Clamp(local.z, -1f, 1f);
        if (_botWalkOnly && engageTarget == null)
        {
            _movement.BotMoveInputX *= 0.55f;
            _movement.BotMoveInputY *= 0.55f;
        }
        // A jump is requested for exactly as long as a manual link traversal is running.
        _movement.BotJumpRequested = _navLinkTraversalStarted;
        _movement.BotWantsCrouch = _botWantsCrouch;
        _movement.BotWalkOnly = _botWalkOnly && engageTarget == null;
        _movement.BotAimWorldPoint = aimPoint;
        _movement.BotCombatAim = combatAim;
    }

    /// <summary>
    /// On the first frame on a valid link, the start and end points are captured and the duration
    /// is set to distance divided by speed (speed counted as at least 1), then clamped.
    /// updatePosition is turned off so the transform is moved here. For example, a 5-unit link at
    /// speed 4.75 gives about 1.05 seconds and an arc height of 1.0, each before clamping.
    /// </summary>
    void UpdateBotNavLinkTraversal()
    {
        if (_navAgent == null || !_navAgent.enabled)
            return;

        if (!_navLinkTraversalStarted)
        {
            if (!_navAgent.isOnOffMeshLink)
                return;
            var linkData = _navAgent.currentOffMeshLinkData;
            if (!linkData.valid)
                return;

            _navLinkTraversalStarted = true;
            _navLinkTraversalStartedAt = Time.time;
            _navLinkTraversalStart = transform.position;
            _navLinkTraversalEnd = linkData.endPos + Vector3.up * _navAgent.baseOffset;
            _navLinkTraversalDuration = Mathf.Clamp(
                Vector3.Distance(_navLinkTraversalStart, _navLinkTraversalEnd) / Mathf.Max(1f, _navAgent.speed),
                NavMeshRepathInterval,
                BotAimHeight);
            _navAgent.updatePosition = false;
            _navAgent.isStopped = false;
            _movement?.SetBotLinkJumping(true);
        }

        float progress = Mathf.Clamp01((Time.time - _navLinkTraversalStartedAt) / _navLinkTraversalDuration);
        float arc = Mathf.Clamp(Vector3.Distance(_navLinkTraversalStart, _navLinkTraversalEnd) * 0.2f,
            NavMeshRepathIntervalBm, NavInteriorBiasMax);
        // The sine term lifts the path by zero at both ends and by the full arc height at the
        // midpoint.
        transform.position = Vector3.Lerp(_navLinkTraversalStart, _navLinkTraversalEnd, progress)
            + Vector3.up * (Mathf.Sin(progress * Mathf.PI) * arc);

        if (progress < 1f)
            return;

        // nextPosition is synced before updatePosition is turned back on, so the agent does not
        // pull the transform back to its pre-link position.
        transform.position = _navLinkTraversalEnd;
        _navAgent.nextPosition = _navLinkTraversalEnd;
        _navAgent.CompleteOffMeshLink();
        _navAgent.updatePosition = true;
        _navLinkTraversalStarted = false;
        _movement?.NotifyBotLinkLanded();
    }

    /// <summary>
    /// The agent is fully disabled, so HasActiveBotNavAgent and the agent branch of
    /// GetNavMeshMovePoint stay off until something re-enables it. isStopped is only set while the
    /// agent is still on the mesh.
    /// </summary>
    public void StopBotNavigation()
    {
        _navLinkTraversalStarted = false;
        _movement?.SetBotLinkJumping(false);
        if (_navAgent == null)
            return;
        if (_navAgent.enabled && _navAgent.isOnNavMesh)
            _navAgent.isStopped = true;
        _navAgent.enabled = false;
    }

    /// <summary>
    /// Walks the path horizontally from the bot's mesh position, starting at the current corner,
    /// and returns the point lookAhead units along it (at least 0.8). For example, a lookAhead of 3
    /// with segments of 2 and 4 lands 1 unit into the second segment. Without a usable path, the
    /// interior-biased snap of _navPathGoal is returned.
    /// </summary>
    Vector3 GetNavPathSteerPoint(float lookAhead)
    {
        if (_navPath?.corners == null || _navPath.corners.Length < 2)
            return BiasTowardNavMeshInterior(SnapGoalToNavMesh(_navPathGoal));

        var origin = transform.position;
        if (NavMesh.SamplePosition(origin, out var nmHit, NavSampleRadius(), NavFilterAllAreas()))
            origin = nmHit.position;

        float remaining = Mathf.Max(0.8f, lookAhead);
        int startCorner = Mathf.Clamp(_navCornerIndex, 1, _navPath.corners.Length - 1);
        Vector3 walker = origin;

        for (int i = startCorner; i < _navPath.corners.Length; i++)
        {
            Vector3 next = _navPath.corners[i];
            var seg = next - walker;
            seg.y = 0f;
            float segLen = seg.magnitude;
            if (segLen < 0.05f)
            {
                walker = next;
                continue;
            }

            if (remaining <= segLen)
                return walker + seg.normalized * remaining;

            remaining -= segLen;
            walker = next;
        }

        return _navPath.corners[_navPath.corners.Length - 1];
    }

    /// <summary>
    /// Pushes a mesh point inward along the nearest edge's normal, further the closer it is to that
    /// edge. Proximity is 1 at the edge and 0 at StopDistance or beyond. Within 0.5 units of the
    /// edge the push is at least 0.95. The method tries the full push, then 75%, 50% and 25%, and
    /// keeps the first one that samples onto the mesh.
    /// </summary>
    Vector3 BiasTowardNavMeshInterior(Vector3 worldPos)
    {
        if (!NavMesh.SamplePosition(worldPos, out var onMesh, NavSampleRadius(), NavFilterAllAreas()))
            return worldPos;
        worldPos = onMesh.position;

        if (!NavMesh.FindClosestEdge(worldPos, out var edge, NavFilterAllAreas()))
            return worldPos;

        var inward = edge.normal;
        inward.y = 0f;
        if (inward.sqrMagnitude < 0.01f)
            return worldPos;
        inward.Normalize();

        float wallProximity = Mathf.Clamp01(1f - edge.distance / StopDistance);
        float biasDist = Mathf.Lerp(0.2f, NavInteriorBiasMax * 1.35f, wallProximity);
        if (edge.distance < 0.5f)
            biasDist = Mathf.Max(biasDist, 0.95f);

        for (float multiplier = 1f; multiplier >= 0.25f; multiplier -= 0.25f)
        {
            if (NavMesh.SamplePosition(worldPos + inward * (biasDist * multiplier),
                    out var sampled,
                    ReturnObjectiveReach,
                    NavFilterAllAreas()))
            {
                return sampled.position;
            }
        }

        return worldPos;
    }

    /// <summary>
    /// Steps inward from the bot along the nearest edge normal, starting at 0.6 units and growing
    /// in 0.45 steps up to about 2.4. The first mesh sample more than about 0.28 units from the bot
    /// is accepted.
    /// </summary>
    bool TryGetNavInteriorRecoveryPoint(out Vector3 point)
    {
        point = transform.position;
        if (!NavMesh.FindClosestEdge(transform.position, out var edge, NavFilterAllAreas()))
            return false;

        var inward = edge.normal;
        inward.y = 0f;
        if (inward.sqrMagnitude < 0.01f)
            return false;
        inward.Normalize();

        for (float offset = 0.6f; offset <= 2.4f; offset += 0.45f)
        {
            var candidate = transform.position + inward * offset;
            if (!NavMesh.SamplePosition(candidate,
                    out var sampled,
                    ReturnObjectiveReach,
                    NavFilterAllAreas()))
                continue;

            point = sampled.position;
            if ((point - transform.position).sqrMagnitude > 0.08f)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Biases the target toward the mesh interior, softens it, then re-samples it with the wide
    /// radius and biases it again. If the straight line on the mesh is blocked, the bot slides
    /// toward an interior-biased blocking point. When that slide point is within about 0.35 units,
    /// the bot's own mesh position is returned.
    /// </summary>
    Vector3 GetNavWalkTargetToward(Vector3 target)
    {
        var from = transform.position;
        if (NavMesh.SamplePosition(from, out var onMesh, NavSampleRadius(), NavFilterAllAreas()))
            from = onMesh.position;

        target = BiasTowardNavMeshInterior(target);
        var softened = SoftenNavCornerTarget(target);
        if (NavMesh.SamplePosition(softened, out var softenedHit, NavSampleRadiusWide(), NavFilterAllAreas()))
            softened = BiasTowardNavMeshInterior(softenedHit.position);

        if (NavMesh.Raycast(from, softened, out var blockHit, NavFilterAllAreas()))
        {
            var sliding = BiasTowardNavMeshInterior(blockHit.position);
            var toSlide = sliding - transform.position;
            toSlide.y = 0f;
            return toSlide.sqrMagnitude > 0.12f ? SoftenNavCornerTarget(sliding) : from;
        }

        return softened;
    }
}
