/*
 * Turns a bot's per-tick movement intent into movement input, rotation and aim on its movement
 * component, then fires, throws grenades and checks for being stuck. RunLocomotionFromIntent
 * decides whether the bot should fire and where to stand, and ApplyBotMovementToGoal steers either
 * through the active nav agent or along a manual NavMesh path with layered fallbacks when no
 * direction can be found. Aim comes from the target's highest hitbox collider, a velocity lead and
 * per-bot Perlin noise. Firing waits on line of sight, a random reaction delay and a facing-angle
 * check. State such as _stableMoveDir, _consecutiveStuckCount and the reload cover goal carries
 * over between ticks.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.AI;

public partial class ClientBotController : MonoBehaviour
{
    /// <summary>
    /// Writes move input, jump, crouch, walk-only and aim onto _movement. Each fallback stage that
    /// cannot produce a direction zeroes the movement input but still writes aim and combat-aim,
    /// then returns early.
    /// </summary>
    private void ApplyBotMovementToGoal(
        Vector3 moveGoal,
        float stopDist,
        Transform engageTarget,
        bool wantFire,
        bool combatAim,
        bool engageHasLos)
    {
        // Stance is updated first so the crouch and walk-only flags copied to _movement at the end
        // reflect the current engagement.
        UpdateTacticalStealthStance(engageTarget, wantFire, engageHasLos);
        PlayerWeapon reloadWeapon = _weaponManager?.CurrentWeapon != null
            ? _weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>()
            : null;
        // While the current weapon reloads, the goal is swapped for a cover point. Target, firing
        // and combat aim are dropped, so the bot neither strafes nor aims at the enemy during the
        // reload.
        if (reloadWeapon != null && reloadWeapon.isReloading)
        {
            // The cover point is picked once per reload. The flag is cleared only when the bot is
            // not reloading and _reloadRetreatUntil has passed.
            if (!_hasReloadCoverGoal)
                _hasReloadCoverGoal = TryPickReloadCoverGoal(engageTarget, out _reloadCoverGoal);
            if (_hasReloadCoverGoal)
            {
                moveGoal = _reloadCoverGoal;
                stopDist = NavMeshRepathIntervalBm;
            }
            engageTarget = null;
            wantFire = false;
            combatAim = false;
        }
        else if (Time.time >= _reloadRetreatUntil)
            _hasReloadCoverGoal = false;

        // Only horizontal distance counts, so a goal directly above or below the bot reads as
        // reached.
        Vector3 toMoveGoal = moveGoal - transform.position;
        toMoveGoal.y = 0f;
        float remainingDistance = toMoveGoal.magnitude;
        // The aim point is computed before the _movement null check. If _movement is missing,
        // nothing at all is written.
        Vector3 aimPoint = engageTarget != null
            ? BuildCombatAimPoint(engageTarget)
            : BuildHorizontalAimPoint(moveGoal);

        if (_movement == null) return;

        // Agent-driven bots hand off completely. Everything after this point is manual steering.
        if (HasActiveBotNavAgent())
        {
            ApplyNavAgentMovement(moveGoal, stopDist, engageTarget, aimPoint, combatAim, engageHasLos);
            return;
        }

        Vector3 moveDir = Vector3.zero;
        float inputX = 0f;
        float inputY = 0f;

        // The debug vectors are reset every call so a stationary bot does not keep showing stale
        // values.
        _dbgSteerPoint = Vector3.zero;
        _dbgMoveDir = Vector3.zero;
        // Steering only happens beyond stopDist and more than 0.1 units away horizontally (0.01
        // squared).
        if (remainingDistance > stopDist && toMoveGoal.sqrMagnitude > 0.01f)
        {
            Vector3 navPathGoal = moveGoal;
            // With line of sight, the path is planned toward the target itself rather than the
            // intent's goal.
            if (engageTarget != null && engageHasLos)
                navPathGoal = engageTarget.position;

            // Manual patrol route goals skip the blocked-ahead test and the off-mesh probe below.
            bool manualPatrolRoute = BotPatrolRoute.IsManualRouteGoal(BotPlayerId, navPathGoal);

            Vector3 steerTowardGoal = GetNavMeshMovePoint(navPathGoal);
            Vector3 steerPoint = moveGoal;

            // A zero vector means no steer point exists. The fallback order is repath, advance a
            // corner, try a walk target, then stuck recovery, and finally zero input.
            if (steerTowardGoal.sqrMagnitude > 0.01f)
            {
                steerPoint = steerTowardGoal;
            }
            else
            {
                ForceNavRepath();
                AdvanceNavCornerIfStuck();
                Vector3 walkTarget = GetNavWalkTargetToward(navPathGoal);
                if (walkTarget.sqrMagnitude > 0.01f)
                {
                    Vector3 toWalk = walkTarget - transform.position;
                    toWalk.y = 0f;
                    // A walk target closer than about 0.28 units (0.08 squared) is treated as
                    // already reached.
                    if (toWalk.sqrMagnitude > 0.08f)
                        steerPoint = walkTarget;
                    else if (TryRecoverStuckDirection(navPathGoal, out Vector3 recovered))
                    {
                        moveDir = recovered;
                        _dbgSteerPoint = transform.position + recovered * 2f;
                    }
                    else
                    {
                        _movement.BotMoveInputX = 0f;
                        _movement.BotMoveInputY = 0f;
                        _movement.BotJumpRequested = false;
                        _movement.BotAimWorldPoint = aimPoint;
                        _movement.BotCombatAim = combatAim;
                        return;
                    }
                }
                else if (TryRecoverStuckDirection(navPathGoal, out Vector3 recovered2))
                {
                    moveDir = recovered2;
                    _dbgSteerPoint = transform.position + recovered2 * 2f;
                }
                else
                {
                    _movement.BotMoveInputX = 0f;
                    _movement.BotMoveInputY = 0f;
                    _movement.BotJumpRequested = false;
                    _movement.BotAimWorldPoint = aimPoint;
                    _movement.BotCombatAim = combatAim;
                    return;
                }
            }

            _dbgSteerPoint = steerPoint;
            moveDir = steerPoint - transform.position;
            moveDir.y = 0f;
            // The steer point is within 0.1 units of the bot, so a direction is sought elsewhere:
            // first a blocked-direction resolve from the facing, then smart nav recovery, and
            // otherwise the raw direction to the goal.
            if (moveDir.sqrMagnitude < 0.01f)
            {
                if (TryResolveBlockedNavDirection(transform.forward, steerPoint, out Vector3 navBlockedFix))
                {
                    moveDir = navBlockedFix;
                    _dbgSteerPoint = transform.position + navBlockedFix * 2f;
                }
                else if (UsesSmartNavRecovery())
                {
                    AdvanceNavCornerIfStuck();
                    ForceNavRepath();
                    Vector3 recoverSteer = GetNavMeshMovePoint(navPathGoal);
                    if (recoverSteer.sqrMagnitude > 0.01f)
                    {
                        _dbgSteerPoint = recoverSteer;
                        moveDir = recoverSteer - transform.position;
                        moveDir.y = 0f;
                    }

                    if (moveDir.sqrMagnitude < 0.01f)
                    {
                        if (TryRecoverStuckDirection(navPathGoal, out Vector3 recovered))
                        {
                            moveDir = recovered;
                            _dbgSteerPoint = transform.position + recovered * 2f;
                        }
                        else
                        {
                            _movement.BotMoveInputX = 0f;
                            _movement.BotMoveInputY = 0f;
                            _movement.BotJumpRequested = false;
                            _movement.BotAimWorldPoint = aimPoint;
                            _movement.BotCombatAim = combatAim;
                            return;
                        }
                    }
                }
                else
                {
                    moveDir = toMoveGoal;
                }
            }

            // Normalizing makes moveDir either unit length or zero, so the later 0.01 checks
            // separate "has direction" from "none".
            moveDir.Normalize();

            // During an explicit nav-link gap jump, direction smoothing and the blocked and
            // off-mesh checks are all skipped so the jump keeps its heading.
            bool navGapJumpActive = _navJumpIsExplicitLink && _navWantsJumpGap && Time.time < _navGapJumpUntil;
            // This is hysteresis. A new direction more than about 75 degrees away from the held
            // one (dot below 0.25) is ignored while the hold window lasts, which damps
            // flip-flopping between path corners.
            if (!navGapJumpActive && _stableMoveDir.sqrMagnitude > 0.01f && Time.time < _stableMoveDirUntil &&
                Vector3.Dot(_stableMoveDir, moveDir) < 0.25f)
                moveDir = _stableMoveDir;
            // The held direction is replaced only when none is held or the turn exceeds about 26
            // degrees (dot below 0.9). Small adjustments therefore do not extend the hold timer.
            if (_stableMoveDir.sqrMagnitude < 0.01f || Vector3.Dot(_stableMoveDir, moveDir) < 0.9f)
            {
                _stableMoveDir = moveDir;
                _stableMoveDirUntil = Time.time + StableMoveDirHoldSec;
            }

            // When the path ahead is blocked, the corner is advanced and a repath forced first.
            // Then a resolved direction is tried, then a fresh nav steer point.
            if (!navGapJumpActive && IsMoveBlockedAhead(moveDir, manualPatrolRoute))
            {
                AdvanceNavCornerIfStuck();
                ForceNavRepath();
                if (TryResolveBlockedNavDirection(moveDir, steerPoint, out Vector3 fixedMoveDir))
                {
                    moveDir = fixedMoveDir;
                    _dbgSteerPoint = transform.position + fixedMoveDir * 2f;
                }
                else
                {
                    Vector3 navSteer = GetNavMeshMovePoint(navPathGoal);
                    if (navSteer.sqrMagnitude > 0.01f)
                    {
                        _dbgSteerPoint = navSteer;
                        Vector3 alt = navSteer - transform.position;
                        alt.y = 0f;
                        if (alt.sqrMagnitude > 0.01f)
                            moveDir = alt.normalized;
                    }

                    // This is reached only when every step above left no direction.
                    if (moveDir.sqrMagnitude < 0.01f)
                    {
                        ForceNavRepath();
                        // Increments the counter that UpdateStuckRecovery uses to escalate and to
                        // shorten its check interval.
                        _consecutiveStuckCount++;
                        if (TryRecoverStuckDirection(steerPoint, out Vector3 stuckFix))
                        {
                            moveDir = stuckFix;
                            _dbgSteerPoint = transform.position + stuckFix * 2f;
                        }
                        else if (!UsesSmartNavRecovery())
                        {
                            // Without smart recovery, an open direction is searched around the
                            // current direction first, then around the facing. If both fail, input
                            // is zeroed.
                            Vector3 fallback = FindBestOpenDirection(moveDir, 14);
                            if (fallback.sqrMagnitude < 0.01f)
                                fallback = FindBestOpenDirection(transform.forward, 14);
                            if (fallback.sqrMagnitude > 0.01f)
                                moveDir = fallback;
                            else
                            {
                                inputX = 0f;
                                inputY = 0f;
                                moveDir = Vector3.zero;
                            }
                        }
                        else
                        {
                            inputX = 0f;
                            inputY = 0f;
                            moveDir = Vector3.zero;
                        }
                    }
                }
            }

            if (moveDir.sqrMagnitude > 0.01f)
            {
                // Remembered so a bot that later stops keeps looking the way it last walked.
                _lastMoveLookDir = moveDir;
                Vector3 moveProbeOrigin = transform.position;
                // The probe starts from the NavMesh-snapped position so the transform's height
                // above the mesh does not make the sample miss.
                if (NavMesh.SamplePosition(moveProbeOrigin, out NavMeshHit originHit, NavSampleRadius(),
                        NavFilterAllAreas()))
                    moveProbeOrigin = originHit.position;

                Vector3 probe = moveProbeOrigin + moveDir * 0.65f;
                // If a point 0.65 units ahead has no NavMesh within BotSeparationRadius, the bot
                // is about to leave the mesh and is redirected or halted.
                if (!navGapJumpActive && !manualPatrolRoute &&
                    !NavMesh.SamplePosition(probe, out _, BotSeparationRadius, NavFilterAllAreas()))
                {
                    if (!TryResolveBlockedNavDirection(moveDir, steerPoint, out Vector3 probeFix))
                    {
                        if (TryRecoverStuckDirection(steerPoint, out Vector3 probeStuckFix))
                        {
                            moveDir = probeStuckFix;
                            _dbgSteerPoint = transform.position + probeStuckFix * 2f;
                        }
                        else
                        {
                            _movement.BotMoveInputX = 0f;
                            _movement.BotMoveInputY = 0f;
                            _movement.BotJumpRequested = false;
                            _movement.BotAimWorldPoint = aimPoint;
                            _movement.BotCombatAim = combatAim;
                            return;
                        }
                    }
                    else
                    {
                        moveDir = probeFix;
                        _dbgSteerPoint = transform.position + probeFix * 2f;
                    }
                }

                _dbgMoveDir = moveDir;
            }
        }

        // The look direction falls back in order: the target, the current move, the last move, and
        // finally the raw goal direction.
        Vector3 lookDir = Vector3.zero;
        if (engageTarget != null)
            lookDir = engageTarget.position - transform.position;
        else if (moveDir.sqrMagnitude > 0.01f)
            lookDir = moveDir;
        else if (_lastMoveLookDir.sqrMagnitude > 0.01f)
            lookDir = _lastMoveLookDir;
        else
            lookDir = toMoveGoal;

        lookDir.y = 0f;
        if (lookDir.sqrMagnitude > 0.01f)
        {
            // Rotation rates are 540 when engaged in bomb sessions, 420 when engaged otherwise,
            // and 360 or 300 when not engaged. An idle bot with no target turns at 20%, for
            // example 300 becomes 60.
            float rotSpeed = engageTarget != null ? (IsBombBotSession() ? 540f : 420f) : (IsBombBotSession() ? 360f : 300f);
            if (moveDir.sqrMagnitude <= 0.01f && engageTarget == null)
                rotSpeed *= 0.2f;
            RotateBotTowards(lookDir, rotSpeed);
        }

        if (moveDir.sqrMagnitude > 0.01f)
        {
            // Converts the world direction into local axes, with z as forward input and x as
            // strafe. The clamp and renormalize keep the combined input length at or below 1.
            Vector3 localMove = transform.InverseTransformDirection(moveDir);
            inputY = Mathf.Clamp(localMove.z, -1f, 1f);
            inputX = Mathf.Clamp(localMove.x, -1f, 1f);
            float mag = Mathf.Sqrt(inputX * inputX + inputY * inputY);
            if (mag > 1f)
            {
                inputX /= mag;
                inputY /= mag;
            }
        }

        // Firing stance applies only once the bot is within stopDist of its goal. Beyond 4 units
        // it strafes sideways in a random direction held for 0.8 to 1.6 seconds. At 4 units or
        // less it stands still.
        bool engageWantsFire = engageTarget != null && wantFire && remainingDistance <= stopDist;
        float engageDist = engageTarget != null ? Vector3.Distance(transform.position, engageTarget.position) : 999f;
        if (engageWantsFire && engageDist > 4f)
        {
            if (Time.time >= _combatStrafeUntil)
            {
                _combatStrafeUntil = Time.time + Random.Range(0.8f, 1.6f);
                _combatStrafeDir = Random.value > 0.5f ? 1f : -1f;
            }

            inputX = _combatStrafeDir;
            inputY = 0f;
        }
        else if (engageWantsFire && engageDist <= 4f)
        {
            inputX = 0f;
            inputY = 0f;
        }

        // Walk-only scales the input only while there is no target. Engaged bots always move at
        // full input.
        if (_botWalkOnly && engageTarget == null)
        {
            inputX *= NavMeshRepathIntervalBm;
            inputY *= NavMeshRepathIntervalBm;
        }

        _movement.BotMoveInputX = inputX;
        _movement.BotMoveInputY = inputY;
        // The jump decision sees the final move direction after all the fallbacks above.
        _movement.BotJumpRequested = ShouldBotJump(engageTarget, moveDir);
        _movement.BotWantsCrouch = _botWantsCrouch;
        _movement.BotWalkOnly = _botWalkOnly && engageTarget == null;
        _movement.BotAimWorldPoint = aimPoint;
        _movement.BotCombatAim = combatAim;
    }

    /// <summary>
    /// The flags are read at the end of ApplyBotMovementToGoal, and the crouch flag also lowers
    /// GetEyePosition from 1.5 to 1.05.
    /// </summary>
    public void SetBotTacticalStance(bool crouch, bool walkOnly)
    {
        _botWantsCrouch = crouch;
        _botWalkOnly = walkOnly;
    }

    public void HoldCampPosition(float seconds)
    {
        // The hold lasts at least 0.5 seconds, so a request of 0.2 becomes 0.5. The crouch and
        // walk-only stance is not reset here when camping ends.
        _botCampUntil = Time.time + Mathf.Max(0.5f, seconds);
        SetBotTacticalStance(crouch: true, walkOnly: true);
    }

    public bool IsCamping() => Time.time < _botCampUntil;

    /// <summary>
    /// The blind window only ever extends, with a minimum of 0.25 seconds. Clearing _reactionTarget
    /// makes CanBotFireAt restart its reaction delay, and _canFireAt is pushed to the end of the
    /// blindness.
    /// </summary>
    public void ApplyFlashBlind(float duration)
    {
        _flashBlindUntil = Mathf.Max(_flashBlindUntil, Time.time + Mathf.Max(0.25f, duration));
        _reactionTarget = null;
        _canFireAt = _flashBlindUntil;
    }

    public bool IsFlashBlinded() => Time.time < _flashBlindUntil;

    /// <summary>
    /// This is the per-tick entry for locomotion: it positions the bot, fires, throws grenades,
    /// runs stuck checks, and finally caches what was written to _movement.
    /// </summary>
    private void RunLocomotionFromIntent(BotMoveIntent intent)
    {
        if (intent.haltMovement)
        {
            // The agent is stopped and its path cleared only when it is moving or still has a
            // path, which avoids repeating the calls every halted tick. Aim is not written while
            // halted.
            if (HasActiveBotNavAgent() && (!_navAgent.isStopped || _navAgent.hasPath))
            {
                _navAgent.isStopped = true;
                _navAgent.ResetPath();
            }
            // Separation velocity decays toward zero at 2.5 units per second rather than dropping
            // instantly.
            _smoothedSeparationVelocity = Vector3.MoveTowards(_smoothedSeparationVelocity, Vector3.zero,
                2.5f * Time.deltaTime);
            if (_movement != null)
            {
                _movement.BotMoveInputX = 0f;
                _movement.BotMoveInputY = 0f;
                _movement.BotJumpRequested = false;
            }
            return;
        }

        Transform engageTarget = intent.engageTarget;
        bool wantFire = intent.wantFire;
        Vector3 moveGoal = intent.moveGoal;
        float stopDist = intent.stopDist;

        bool engageHasLos = false;
        // Line of sight runs from the eye to the target's resolved hitbox point. Within FireRange
        // with sight, the bot fires and takes its close-combat position. The second branch holds
        // position and fires only when the first did not apply.
        if (engageTarget != null && IsLiveTransform(engageTarget))
        {
            float trueEngageDist = Vector3.Distance(transform.position, engageTarget.position);
            engageHasLos = HasLineOfSightFast(GetEyePosition(), ResolveTargetAimWorldPoint(engageTarget), engageTarget);
            if (engageHasLos && trueEngageDist <= FireRange)
            {
                wantFire = true;
                ApplyCloseCombatMove(ref moveGoal, ref stopDist, engageTarget, trueEngageDist);
            }
            else if (trueEngageDist <= 6f && engageHasLos)
            {
                wantFire = true;
                moveGoal = transform.position;
                stopDist = StuckMoveThreshold;
            }
        }

        // Measured from the goal after close-combat changes, before moving. It tells stuck
        // recovery whether the bot wanted to move this tick.
        Vector3 toMoveGoal = moveGoal - transform.position;
        toMoveGoal.y = 0f;
        float remainingDistance = toMoveGoal.magnitude;
        // Combat aim is on whenever there is a target, even without line of sight.
        bool combatAim = engageTarget != null;
        ApplyBotMovementToGoal(moveGoal, stopDist, engageTarget, wantFire, combatAim, engageHasLos);

        // wantFire alone does not shoot. CanBotFireAt still applies range, sight, reaction delay
        // and facing checks.
        if (wantFire && engageTarget != null && CanBotFireAt(engageTarget))
            BotFire(engageTarget);

        // Grenade order: a pending grenade first, then a visible engaged target, then recent enemy
        // intel from the last 3.5 seconds with no target transform.
        if (_pendingBotGrenadeWeaponId >= 0)
            TryThrowCombatGrenade(engageTarget);
        else if (wantFire && engageHasLos && engageTarget != null)
            TryThrowCombatGrenade(engageTarget);
        else if (TryGetRecentEnemyIntel(3.5f, out Vector3 intelGoal))
            TryThrowCombatGrenade(null);

        UpdateStuckRecovery(remainingDistance > stopDist);

        // The snapshot is taken after every write above. BotAimWorldPoint is nullable, and a
        // missing aim is cached as the zero vector.
        _cachedMoveInputX = _movement != null ? _movement.BotMoveInputX : 0f;
        _cachedMoveInputY = _movement != null ? _movement.BotMoveInputY : 0f;
        _cachedJumpRequested = _movement != null && _movement.BotJumpRequested;
        _cachedAimWorldPoint = _movement != null ? (_movement.BotAimWorldPoint ?? Vector3.zero) : Vector3.zero;
        _cachedCombatAim = _movement != null && _movement.BotCombatAim;
    }

    private void EnsureServerBotModelVisible()
    {
        // Only live bots are handled. The third-person controller is refreshed from the stats when
        // available, and every renderer under the animator, including inactive ones, is enabled.
        if (_stats == null || !_stats.isAlive)
            return;

        _tpc = _stats.PlayerThirdPersonController ?? _tpc;
        if (_tpc == null)
            return;

        _tpc.ShowPlayerModel(true);
        _animator = _tpc.PlayerThirdPersonAnimator;
        Transform root = _animator != null ? _animator.transform : _tpc.transform;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer != null)
                renderer.enabled = true;
        }
    }

    private Vector3 GetEyePosition()
    {
        // The eye sits 1.5 units above the root when standing and 1.05 when crouching.
        return transform.position + Vector3.up * (_botWantsCrouch ? 1.05f : 1.5f);
    }

    private Vector3 BuildHorizontalAimPoint(Vector3 worldPos)
    {
        // While walking, aim stays level at the bot's own height plus BotAimHeight over the goal's
        // horizontal position.
        return new Vector3(worldPos.x, transform.position.y + BotAimHeight, worldPos.z);
    }

    /// <summary>
    /// The aim point is built in three steps: a velocity lead, then per-bot noise, then a pitch
    /// clamp. Lead time is distance divided by 90, capped at 0.18 seconds and applied at 60%. For
    /// example, at 30 units with speed 5, lead time clamps to 0.18 and the offset is 5 × 0.18 × 0.6
    /// = 0.54 units.
    /// </summary>
    private Vector3 BuildCombatAimPoint(Transform target)
    {
        if (target == null)
            return transform.position + transform.forward * 4f + Vector3.up * BotAimHeight;

        Vector3 eye = GetEyePosition();
        Vector3 aimPoint = ResolveTargetAimWorldPoint(target);
        Vector3 targetVelocity = EstimateTargetVelocity(target);
        if (targetVelocity.sqrMagnitude > 0.01f)
        {
            float leadTime = Mathf.Clamp(Vector3.Distance(eye, aimPoint) / 90f, 0f, 0.18f);
            aimPoint += targetVelocity * leadTime * 0.6f;
        }

        aimPoint += GetBotAimError(target, eye, aimPoint);

        Vector3 dir = aimPoint - eye;
        float horiz = new Vector3(dir.x, 0f, dir.z).magnitude;
        const float kMaxPitchDegrees = 60f;
        // Pitch is clamped to ±60 degrees. Horizontal distance is floored at 0.3 so a target
        // directly overhead still allows some vertical range. At 2 units horizontal, the vertical
        // limit is about 3.46.
        float maxVert = Mathf.Tan(kMaxPitchDegrees * Mathf.Deg2Rad) * Mathf.Max(horiz, 0.3f);
        dir.y = Mathf.Clamp(dir.y, -maxVert, maxVert);
        return eye + dir;
    }

    private Vector3 GetBotAimError(Transform target, Vector3 eye, Vector3 aimPoint)
    {
        // Error size grows linearly from 1.4 at point blank to 5.2 at FireRange and beyond. Within
        // 5 units it instead blends from 0.7 toward StopDistance.
        float dist = Vector3.Distance(eye, aimPoint);
        float magnitude = Mathf.Lerp(1.4f, 5.2f, Mathf.Clamp01(dist / FireRange));
        if (dist <= 5f)
            magnitude = Mathf.Lerp(0.7f, StopDistance, dist / 5f);

        // Each bot's id seeds its own Perlin track, so bots sharing a target wobble differently.
        // Time scaled by 1.6 sets the drift speed.
        float seed = BotPlayerId * 13.37f;
        float noiseX = Mathf.PerlinNoise(Time.time * 1.6f + seed, seed * 0.5f) - 0.5f;
        float noiseY = Mathf.PerlinNoise(seed * 0.5f, Time.time * 1.6f + seed) - 0.5f;
        Vector3 right = transform.right;
        Vector3 up = Vector3.up;
        // Noise centred near zero gives a sideways offset up to about ±magnitude and a vertical
        // offset up to 60% of that. Sideways is taken along the bot's own right axis.
        return right * (noiseX * 2f * magnitude) + up * (noiseY * 2f * magnitude * 0.6f);
    }

    /// <summary>
    /// Uses the highest hitbox collider center so bots do not aim at the hip/ground when the root pivot is low.
    /// </summary>
    private Vector3 ResolveTargetAimWorldPoint(Transform target)
    {
        // The fallback is the target root plus BotAimHeight, used when no hitbox collider is
        // found.
        Vector3 fallback = target.position + Vector3.up * BotAimHeight;
        // Collider lists are cached per target and refreshed every 0.75 seconds or when the target
        // changes. Inactive colliders are excluded.
        if (_cachedAimTarget != target || _cachedAimColliders == null ||
            Time.time - _cachedAimCollidersAt > 0.75f)
        {
            _cachedAimTarget = target;
            _cachedAimColliders = target.GetComponentsInChildren<Collider>(false);
            _cachedAimCollidersAt = Time.time;
        }

        Collider[] colliders = _cachedAimColliders;
        if (colliders == null || colliders.Length == 0)
            return fallback;

        Vector3 chest = fallback;
        float chestY = float.MinValue;
        bool found = false;

        foreach (Collider col in colliders)
        {
            // Counts only solid hitbox colliders: tagged PlayerHitbox or PlayerSplashHitbox, or
            // carrying PlayerBodyPartMultiplier. CharacterControllers and triggers are skipped.
            if (col == null || col is CharacterController || col.isTrigger)
                continue;
            if (!col.CompareTag("PlayerHitbox") &&
                !col.CompareTag("PlayerSplashHitbox") &&
                col.GetComponent<PlayerBodyPartMultiplier>() == null)
                continue;

            Vector3 c = col.bounds.center;
            if (c.y > chestY)
            {
                chestY = c.y;
                chest = c;
                found = true;
            }
        }

        if (!found)
            return fallback;

        // The highest hitbox centre is lowered by StuckMoveThreshold before use.
        chest.y -= StuckMoveThreshold;
        return chest;
    }

    private Vector3 EstimateTargetVelocity(Transform target)
    {
        // Velocity is read from the CharacterController first, then the Rigidbody. Vertical speed
        // is dropped so jumps and falls do not shift the lead.
        if (target == null)
            return Vector3.zero;

        CharacterController cc = target.GetComponent<CharacterController>();
        if (cc != null)
            return new Vector3(cc.velocity.x, 0f, cc.velocity.z);

        Rigidbody rb = target.GetComponent<Rigidbody>();
        if (rb != null)
            return new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);

        return Vector3.zero;
    }

    private void ApplyCloseCombatMove(ref Vector3 moveGoal, ref float stopDist, Transform target, float enemyDist)
    {
        if (target == null)
            return;

        // Within 5.5 units the bot holds where it stands. Farther out it heads for the target and
        // stops at the weapon's standoff scaled by NavMeshRepathIntervalBm, never closer than 1.2.
        if (enemyDist <= 5.5f)
        {
            stopDist = StuckMoveThreshold;
            moveGoal = transform.position;
            return;
        }

        float combatStandoff = GetCombatStandoffDistance();
        stopDist = Mathf.Max(1.2f, combatStandoff * NavMeshRepathIntervalBm);
        moveGoal = target.position;
    }

    private float GetCombatStandoffDistance()
    {
        // A standoff of 7 is used when there is no weapon or no PlayerWeapon component, and 8 for
        // unlisted weapon classes.
        if (_weaponManager?.CurrentWeapon == null)
            return 7f;

        PlayerWeapon weapon = _weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>();
        if (weapon == null)
            return 7f;

        switch (weapon.WeaponType1)
        {
            case WeaponClass.Shotgun:
                return 5.2f;
            case WeaponClass.SubMachine:
                return 7.5f;
            case WeaponClass.Pistol:
                return NavMeshSampleRadiusBm;
            case WeaponClass.Rifle:
                return 10f;
            case WeaponClass.LightMachine:
                return 11.5f;
            case WeaponClass.Sniper:
                return TdmAggroMemorySec;
            default:
                return 8f;
        }
    }

    private Vector3 ComputeAllyFollowGoal(Transform ally, out float stopDist)
    {
        // Formation slots put allies on a 60-degree ring. Angle is (slot mod 6) × 60 and radius is
        // StopDistance plus (slot mod 4) × 0.65. For example, slot 7 sits at 60 degrees with 1.95
        // extra radius.
        int slot = BotNavSync.SlotFromBotId(BotPlayerId);
        int varietySlot = BotNavVariety.EffectiveSlot(BotPlayerId, slot, 6);
        float slotOffset = (varietySlot % 4) * 0.65f;
        float angleRad = (varietySlot % 6) * 60f * Mathf.Deg2Rad;
        Vector3 formationOffset = new Vector3(Mathf.Cos(angleRad), 0f, Mathf.Sin(angleRad)) *
                                  (StopDistance + slotOffset);

        // Every 8 seconds the bot switches between pushing 5 units ahead of the ally's facing
        // (stopping at 3.2, not snapped to the mesh) and following at its formation spot snapped
        // to the NavMesh.
        if (Time.time >= _allyModeTimer)
        {
            _allyModeTimer = Time.time + 8f;
            _pushAheadMode = !_pushAheadMode;
        }

        if (_pushAheadMode)
        {
            stopDist = 3.2f;
            return ally.position + ally.forward * 5f + formationOffset;
        }

        stopDist = FollowStopDistance;
        Vector3 followGoal = ally.position + formationOffset;
        if (NavMesh.SamplePosition(followGoal, out NavMeshHit followHit, NavSampleRadius(), NavFilterAllAreas()))
            followGoal = followHit.position;
        return followGoal;
    }

    private void UpdateStuckRecovery(bool wantsMove)
    {
        // Checks are throttled. Bots without smart recovery and no stuck history check every 0.5
        // seconds. Others use NavMeshRepathInterval.
        if (Time.time < _stuckTimer)
            return;

        float checkInterval = _consecutiveStuckCount > 0 || UsesSmartNavRecovery()
            ? NavMeshRepathInterval
            : 0.5f;
        _stuckTimer = Time.time + checkInterval;

        float moved = (transform.position - _lastStuckCheckPos).sqrMagnitude;
        _lastStuckCheckPos = transform.position;
        // Moving at least 0.15 units since the last check clears the stuck count. The check
        // position updates either way.
        if (moved >= 0.15f * 0.15f)
        {
            _consecutiveStuckCount = 0;
            return;
        }

        // A bot that did not want to move is not counted as stuck, but its existing count is kept.
        if (!wantsMove)
            return;

        _consecutiveStuckCount++;
        // Escalation comes after 2 stuck checks for plain bots and after 3 for smart-recovery
        // bots.
        int escalateAfter = UsesSmartNavRecovery() ? 3 : 2;
        if (_consecutiveStuckCount >= escalateAfter)
        {
            // Plain bots drop their objective, aggro and chase, then choose a new patrol point:
            // the next route waypoint, then a spawn patrol point, then a random NavMesh point.
            if (!UsesSmartNavRecovery())
            {
                _returnObjective = null;
                _aggroUntil = 0f;
                _chaseTarget = null;
                int stuckSlot = BotNavSync.SlotFromBotId(BotPlayerId);
                if (BotPatrolRoute.ForceAdvanceAndGetNext(BotTeam, BotPlayerId, stuckSlot, transform.position, out var oldWp) &&
                    HasUsableNavPath(oldWp))
                    _patrolPoint = oldWp;
                else if (TryGetSpawnPatrolPoint(stuckSlot, out var spawnWp) && HasUsableNavPath(spawnWp))
                    _patrolPoint = spawnWp;
                else if (TryPickRandomNavMeshPatrolPoint(out var smartFallback))
                    _patrolPoint = smartFallback;
            }

            // Skips to the next path corner, or wraps to the first corner when at the last one or
            // when there is no path.
            if (_navPath != null && _navPath.corners != null && _navCornerIndex < _navPath.corners.Length - 1)
                _navCornerIndex++;
            else
                _navCornerIndex = 0;

            // Clearing the path timer and goal forces the path to be rebuilt.
            _navPathTimer = 0f;
            _navPathGoal = Vector3.zero;

            if (NavMesh.SamplePosition(transform.position, out NavMeshHit escapeHit, NavSampleRadius(),
                    NavFilterAllAreas()))
            {
                Vector3 toSpawn = escapeHit.position - transform.position;
                toSpawn.y = 0f;
                // The bot is nudged 0.65 units toward the nearest NavMesh point when it sits more
                // than about 0.22 units off it (0.05 squared).
                if (toSpawn.sqrMagnitude > 0.05f && _controller != null)
                    _controller.Move(toSpawn.normalized * 0.65f);
            }

            // Smart bots report to their session brain, then try a 1.1-unit push toward an
            // interior point, else a 0.85-unit edge slide, else turning to an open direction. They
            // return early, skipping the patrol retarget below.
            if (UsesSmartNavRecovery())
            {
                if (IsBombBotSession())
                    BombBotBrain.NotifyBotStuck(this);
                else if (IsTdmBotSession())
                    TdmBotBrain.NotifyBotStuck(this);

                if (TryGetNavInteriorRecoveryPoint(out Vector3 interiorPoint))
                {
                    Vector3 toInterior = interiorPoint - transform.position;
                    toInterior.y = 0f;
                    if (toInterior.sqrMagnitude > 0.05f && _controller != null)
                        _controller.Move(toInterior.normalized * 1.1f);
                }
                else if (TryGetNavEdgeSlidePoint(_navPathGoal, out Vector3 edgeSlidePoint))
                {
                    Vector3 toEdgeSlide = edgeSlidePoint - transform.position;
                    toEdgeSlide.y = 0f;
                    if (toEdgeSlide.sqrMagnitude > 0.05f && _controller != null)
                        _controller.Move(toEdgeSlide.normalized * 0.85f);
                }
                else
                {
                    Vector3 rotateFix = FindBestOpenDirection(transform.forward, 18);
                    if (rotateFix.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.LookRotation(rotateFix, Vector3.up);
                }

                _nextJumpAt = Time.time + 0.9f;
                return;
            }
        }

        // Plain bots reach this on every stuck check, escalated or not. They turn toward open
        // space and retarget their patrol point, falling back to a spawn exit point.
        if (!UsesSmartNavRecovery())
        {
            Vector3 rotateFix = FindBestOpenDirection(transform.forward, 14);
            if (rotateFix.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(rotateFix, Vector3.up);
            int recoverSlot = BotNavSync.SlotFromBotId(BotPlayerId);
            if (BotPatrolRoute.ForceAdvanceAndGetNext(BotTeam, BotPlayerId, recoverSlot, transform.position, out var sp) &&
                HasUsableNavPath(sp))
                _patrolPoint = sp;
            else if (TryGetSpawnPatrolPoint(recoverSlot, out sp) && HasUsableNavPath(sp))
                _patrolPoint = sp;
            else
                _patrolPoint = PickSpawnExitPoint();
        }
        // Delays patrol retargeting by 2 seconds and jumping by 1.4 seconds.
        _patrolRetargetTimer = Time.time + 2f;
        _nextJumpAt = Time.time + 1.4f;
    }

    private bool CanBotFireAt(Transform target)
    {
        // Checks run in order: null target, flash blindness, root-to-root range, line of sight,
        // reaction delay, then facing.
        if (target == null)
            return false;

        if (IsFlashBlinded())
            return false;

        Vector3 eye = GetEyePosition();
        Vector3 aimPoint = ResolveTargetAimWorldPoint(target);
        float dist = Vector3.Distance(transform.position, target.position);
        if (dist > FireRange)
            return false;

        // Losing sight clears the reaction target, so regaining sight restarts the delay.
        if (!HasLineOfSightFast(eye, aimPoint, target))
        {
            _reactionTarget = null;
            return false;
        }

        // A new target never fires on its first tick; it only starts the reaction timer.
        if (_reactionTarget != target)
        {
            _reactionTarget = target;
            float reaction = dist <= 4f
                ? Random.Range(0.08f, 0.18f) // Close quarters: near-instant reaction.
                : Random.Range(BotReactionMinSec, 0.2f);
            _canFireAt = Time.time + reaction;
            return false;
        }

        if (Time.time < _canFireAt)
            return false;

        // The facing check uses the noisy, led aim point and horizontal angle only. An aim point
        // almost straight above or below the eye passes.
        Vector3 toTarget = BuildCombatAimPoint(target) - eye;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude < 0.01f)
            return true;

        float horizAngle = Vector3.Angle(transform.forward, toTarget.normalized);
        // The allowed angle depends on distance: a separate limit at 4 units or less, 62 degrees
        // up to 12 units, and beyond that 50 degrees for smart-recovery bots or FireFacingMaxAngle
        // for the rest.
        float maxHorizEngageAngle = dist <= 4f
            ? FireRange
            : dist <= 12f
                ? 62f
                : UsesSmartNavRecovery()
                    ? 50f
                    : FireFacingMaxAngle;
        return horizAngle <= maxHorizEngageAngle;
    }
}
