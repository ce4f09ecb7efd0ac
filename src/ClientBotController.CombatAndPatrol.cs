/*
 * Holds the bot's per-frame combat and movement helpers: when to jump, whether the way ahead is
 * blocked, firing and reloading with a short retreat to cover, two-step grenade throws, radar
 * reports, and choosing patrol and spawn-exit goals. Timestamp fields compared with Time.time
 * rate-limit most of these helpers. The _pendingBotGrenade* fields are shared:
 * TryThrowCombatGrenade sets them when it equips a grenade and clears them after the throw or on
 * timeout. While they are set, BotFire does nothing. The goal pickers try route sources in a fixed
 * priority order and mostly accept a point only if HasUsableNavPath approves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

public partial class ClientBotController : MonoBehaviour
{
    /// <summary>
    /// Returns true when the bot should jump this frame. There are two paths: a gap jump already
    /// requested by the nav code (_navWantsJumpGap until _navGapJumpUntil), and a vault over an
    /// obstacle found by forward raycasts. Each path sets its own cooldown through _nextJumpAt.
    /// Jumps only start while grounded.
    /// </summary>
    private bool ShouldBotJump(Transform engageTarget, Vector3 moveDirection)
    {
        if (_controller == null || !_controller.isGrounded) return false;
        if (Time.time < _nextJumpAt) return false;

        // A requested gap jump skips the 1.2 s attempt throttle and the raycast checks below.
        if (_navWantsJumpGap && Time.time < _navGapJumpUntil)
        {
            if (_navJumpIsExplicitLink)
            {
                // For an explicit jump link, the jump fires only once the bot is horizontally
                // within 0.85 units of the link corner (0.7225 is 0.85 squared). Farther away it
                // keeps walking and asks again next frame.
                Vector3 gapFlat = _navGapJumpCorner - transform.position;
                gapFlat.y = 0f;
                if (gapFlat.sqrMagnitude > 0.7225f) return false;
            }

            _lastJumpAttemptAt = Time.time;
            _lastNavGapJumpCorner = _navGapJumpCorner;
            // Remembers the attempt and corner, and pushes the next jump out by
            // ReturnObjectiveReach seconds.
            _nextJumpAt = Time.time + ReturnObjectiveReach;
            if (_navJumpIsExplicitLink)
            {
                // Marks the link as being crossed, stores where it lands, and advances the path
                // corner so steering aims past the link. The index is clamped to the last corner.
                _traversingNavJumpLink = true;
                _activeNavJumpLanding = _navGapJumpLanding;
                if (_navPath?.corners != null && _navPath.corners.Length > 0)
                    _navCornerIndex = Mathf.Min(_navCornerIndex + 1, _navPath.corners.Length - 1);
            }

            return true;
        }

        // Obstacle vaults are tried at most once every 1.2 s, whether or not the last attempt led
        // to a jump.
        if (Time.time - _lastJumpAttemptAt < 1.2f) return false;

        Vector3 origin = transform.position;
        moveDirection.y = 0f;
        // Horizontal move directions shorter than 0.2 (0.04 squared) are too weak to trust, so the
        // bot's facing is used instead.
        Vector3 forward = moveDirection.sqrMagnitude > 0.04f ? moveDirection.normalized : transform.forward;
        int mask = GetLosMask();

        // Three 1.05-unit rays decide a vault. The ray at BotHitChanceMax height must hit
        // something, and the rays at 0.95 and 1.45 must both be clear. Anything else means no
        // jump.
        bool chestBlocked = Physics.Raycast(origin + Vector3.up * BotHitChanceMax, forward, 1.05f, mask, QueryTriggerInteraction.Ignore);
        if (!chestBlocked) return false;

        bool feetClear = !Physics.Raycast(origin + Vector3.up * 0.95f, forward, 1.05f, mask, QueryTriggerInteraction.Ignore);
        bool headClear = !Physics.Raycast(origin + Vector3.up * 1.45f, forward, 1.05f, mask, QueryTriggerInteraction.Ignore);
        if (!feetClear || !headClear) return false;

        // No vaulting within 5 units (25 squared) of the engaged target.
        if (engageTarget != null && (transform.position - engageTarget.position).sqrMagnitude < 25f)
            return false;

        _lastJumpAttemptAt = Time.time;
        _nextJumpAt = Time.time + 2f;
        return true;
    }

    /// <summary>
    /// Reports whether moving along dir is blocked. A chest-height sphere cast checks for physics
    /// walls. Unless ignoreNavMesh is set, a navmesh raycast then checks for a navmesh edge a short
    /// way ahead.
    /// </summary>
    private bool IsMoveBlockedAhead(Vector3 dir, bool ignoreNavMesh = false)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
        dir.Normalize();

        Vector3 chestCast = transform.position + Vector3.up * 0.9f;
        int mask = GetLosMask();
        // Bots using smart nav recovery probe 2.15 units ahead instead of 1.85.
        float probe = UsesSmartNavRecovery() ? 2.15f : 1.85f;

        bool wallHit = Physics.SphereCast(
            chestCast,
            WallProbeRadius,
            dir,
            out RaycastHit _,
            probe,
            mask,
            QueryTriggerInteraction.Ignore);

        // A wall hit always counts as blocked. With ignoreNavMesh set, only the wall test matters.
        if (wallHit || ignoreNavMesh)
            return wallHit;

        Vector3 mallProbe = transform.position;
        // The navmesh ray starts from the nearest navmesh point, because a bot slightly off the
        // mesh would make NavMesh.Raycast fail at its start.
        if (NavMesh.SamplePosition(mallProbe, out NavMeshHit nearNav, NavSampleRadius(), NavFilterAllAreas()))
            mallProbe = nearNav.position;

        Vector3 navFwd = mallProbe + dir * (IsBombBotSession() ? 2.1f : 1.65f);
        // An edge hit counts only if it is closer than the session's threshold
        // (BotSeparationRadius in bomb sessions, NavInteriorBiasMax otherwise). This keeps a
        // distant edge inside the 1.65–2.1 ray from stopping the bot.
        bool navFwdBlocked = NavMesh.Raycast(mallProbe, navFwd, out NavMeshHit fwdNav, NavFilterAllAreas()) &&
                             fwdNav.distance < (IsBombBotSession() ? BotSeparationRadius : NavInteriorBiasMax);

        // Past the early return wallHit is false. Bomb sessions therefore report not blocked here,
        // and other sessions go by the navmesh ray result.
        if (IsBombBotSession())
            return wallHit;

        if (wallHit)
            return true;
        return navFwdBlocked;
    }

    /// <summary>
    /// Fires the current weapon at target. It first swaps to a ranged weapon where needed and
    /// reloads or changes weapon on an empty magazine. It never fires during a reload or during the
    /// retreat window after one starts.
    /// </summary>
    private void BotFire(Transform target)
    {
        // A grenade is being readied by TryThrowCombatGrenade, and firing would fight with that
        // weapon swap.
        if (_pendingBotGrenadeWeaponId >= 0)
            return;

        if (_weaponManager == null)
            _weaponManager = _stats?.PlayerWeaponManager;

        PlayerWeapon cur = _weaponManager?.CurrentWeapon != null
            ? _weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>()
            : null;

        // Melee is kept only when the target is within 3 units (9 is 3 squared). A pistol is
        // swapped out when a primary weapon is carried.
        bool meleeCloseCombat = cur != null &&
                                cur.WeaponType1 == WeaponClass.Melee &&
                                target != null &&
                                (transform.position - target.position).sqrMagnitude <= 9f;

        if (cur == null ||
            (cur.WeaponType1 == WeaponClass.Pistol && HasPrimaryWeaponInInventory()) ||
            (!IsBotRangedWeapon(cur) && !meleeCloseCombat))
        {
            EnsureBotRangedWeaponEquipped();
        }

        if (_weaponManager?.CurrentWeapon == null) return;

        PlayerWeapon pw = _weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>();
        if (pw == null) return;

        if (!IsBotRangedWeapon(pw) && pw.WeaponType1 != WeaponClass.Melee)
            return;

        // Melee weapons have no ammo, so only ranged weapons reach the empty-magazine handling.
        if (pw.WeaponType1 != WeaponClass.Melee && pw.Ammoleft <= 0)
        {
            if (pw.BotCanReload)
            {
                if (!pw.isReloading)
                {
                    pw.ReloadWeapon();
                    // The checks run only once the reload has actually started. The bot then holds
                    // fire for 2.5 s, looks for a cover point, and records its target for 3 s in
                    // the per-team _reloadCoverTargets tables.
                    if (pw.isReloading)
                    {
                        _reloadRetreatUntil = Time.time + 2.5f;
                        _hasReloadCoverGoal = TryPickReloadCoverGoal(target, out _reloadCoverGoal);
                        if (target != null && IsLiveTransform(target))
                        {
                            _reloadCoverTargets[BotTeam] = target;
                            _reloadCoverTargetUntil[BotTeam] = Time.time + 3f;
                        }
                    }
                }
            }
            else
            {
                // A weapon the bot cannot reload is swapped for another firearm with ammo. If none
                // qualifies, the empty weapon stays equipped.
                EquipBotFirearmWithReserveAmmo(pw);
            }
            return;
        }

        if (pw.isReloading || Time.time < _reloadRetreatUntil)
            return;

        pw.BotWeaponFire();
    }

    /// <summary>
    /// Picks a nearby reachable point to fall back to while reloading. It scores 36 candidates (12
    /// directions 30 degrees apart, starting from away-from-threat, times 3 distances) and keeps
    /// the lowest score. It fails when there is no threat and no enemy intel from the last 4 s.
    /// </summary>
    private bool TryPickReloadCoverGoal(Transform threat, out Vector3 coverGoal)
    {
        coverGoal = Vector3.zero;
        Vector3 intelAnchor = Vector3.zero;
        if (threat == null && !TryGetRecentEnemyIntel(4f, out intelAnchor))
            return false;

        Vector3 threatPos = threat != null ? threat.position : intelAnchor;
        Vector3 away = transform.position - threatPos;
        away.y = 0f;
        // Bot standing on the threat: facing-backward stands in for the away direction.
        if (away.sqrMagnitude < 0.01f) away = -transform.forward;
        away.Normalize();

        float bestScore = float.PositiveInfinity;
        int mask = GetLosMask();
        for (int ci = 0; ci < 12; ci++)
        {
            Vector3 toward = Quaternion.Euler(0f, ci * 30f, 0f) * away;
            for (int si = 0; si < 3; si++)
            {
                // The three distances are StopDistance, StopDistance + 0.9 and StopDistance + 1.8
                // from the bot.
                float cover = StopDistance + si * 0.9f;
                Vector3 candidate = transform.position + toward * cover;
                if (NavMesh.SamplePosition(candidate, out NavMeshHit navHit, BotAimHeight, NavFilterAllAreas()))
                {
                    candidate = navHit.position;
                }
                else
                {
                    // Off-navmesh candidates fall back to a ground raycast from StopDistance above
                    // the point. Ground whose normal is flatter than NavMeshRepathIntervalBm in y
                    // is rejected.
                    if (!Physics.Raycast(candidate + Vector3.up * StopDistance, Vector3.down, out RaycastHit ground, 4.5f, mask, QueryTriggerInteraction.Ignore) ||
                        ground.normal.y < NavMeshRepathIntervalBm)
                        continue;
                    candidate = ground.point;
                }

                if (!IsDirectPathClear(transform.position, candidate, 0.5f)) continue;

                // Exposure is only checked against a live threat transform. Intel-only candidates
                // are never penalised for line of sight.
                bool exposed = threat != null &&
                               HasLineOfSightFast(candidate + Vector3.up * BotSeparationRadius, threat.position + Vector3.up * BotAimHeight, threat);
                float threatDist = Vector3.Distance(candidate, threatPos);
                // Score is the travel distance plus 20 when the threat can see the point plus 5
                // when the point is nearer the threat than the bot is now. Example: an exposed
                // point 2 units away scores 22, so a hidden point 3.8 units away (3.8) wins.
                float score = Vector3.Distance(transform.position, candidate)
                              + (exposed ? 20f : 0f)
                              + (threatDist < Vector3.Distance(transform.position, threatPos) ? 5f : 0f);
                if (score < bestScore)
                {
                    bestScore = score;
                    coverGoal = candidate;
                }
            }
        }
        return bestScore < float.PositiveInfinity;
    }

    /// <summary>
    /// Equips the best other firearm. Weapon classes are tried in priority order (Rifle first,
    /// Pistol last), then inventory order within a class. A weapon with no ammo that cannot be
    /// reloaded is skipped. If nothing matches, nothing changes.
    /// </summary>
    private void EquipBotFirearmWithReserveAmmo(PlayerWeapon emptyWeapon)
    {
        if (_weaponManager?.PlayerInventory != null)
        {
            WeaponClass[] priority =
            {
                WeaponClass.Rifle,
                WeaponClass.Sniper,
                WeaponClass.SubMachine,
                WeaponClass.Shotgun,
                WeaponClass.LightMachine,
                WeaponClass.Pistol
            };

            for (int p = 0; p < priority.Length; p++)
            {
                for (int i = 0; i < _weaponManager.PlayerInventory.Count; i++)
                {
                    PlayerWeapon pw = _weaponManager.PlayerInventory[i] != null
                        ? _weaponManager.PlayerInventory[i].GetComponent<PlayerWeapon>()
                        : null;
                    if (pw == null || pw == emptyWeapon) continue;
                    if (pw.WeaponType1 != priority[p]) continue;
                    if (!IsBotRangedWeapon(pw)) continue;
                    if (pw.Ammoleft <= 0 && !pw.BotCanReload) continue;
                    _weaponManager.EquipWeapon(i);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Grenade logic as a two-phase state machine that runs only on the master client. In decision
    /// mode it may pick a target, equip a grenade and store a timed throw in the
    /// _pendingBotGrenade* fields. In pending mode, later calls wait for the throw time, throw, or
    /// give up after 3 s and restore the saved weapon.
    /// </summary>
    private void TryThrowCombatGrenade(Transform enemy)
    {
        if (!MultiplayerNetwork.isMasterClient) return;

        PlayerWeaponManager wm = _weaponManager != null ? _weaponManager : _stats?.PlayerWeaponManager;
        if (wm == null) return;
        PlayerWeapon curX = wm.CurrentWeapon != null ? wm.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
        if (curX != null && curX.isReloading) return;

        if (_pendingBotGrenadeWeaponId >= 0)
        {
            // Timeout: the saved weapon is re-equipped if still held, and new decisions are
            // blocked for 3 s.
            if (Time.time >= _pendingBotGrenadeExpiresAt)
            {
                if (_pendingBotGrenadeRestoreWeaponId >= 0 && wm.HasWeapon(_pendingBotGrenadeRestoreWeaponId))
                    wm.EquipWeaponByID(_pendingBotGrenadeRestoreWeaponId);
                _pendingBotGrenadeWeaponId = -1;
                _pendingBotGrenadeRestoreWeaponId = -1;
                _nextBotGrenadeDecisionAt = Time.time + 3f;
                return;
            }

            if (Time.time < _pendingBotGrenadeThrowAt)
                return;

            PlayerWeapon pw = wm.CurrentWeapon != null
                ? wm.CurrentWeapon.GetComponent<PlayerWeapon>()
                : null;
            // Something else changed the weapon, so the pending throw is dropped without restoring
            // or adding a cooldown.
            if (pw == null || pw.WeaponID != _pendingBotGrenadeWeaponId)
            {
                _pendingBotGrenadeWeaponId = -1;
                _pendingBotGrenadeRestoreWeaponId = -1;
                return;
            }

            // A failed throw keeps the pending state and is retried on later calls until the 3 s
            // expiry. A success blocks new decisions for 14 s.
            if (pw.TryBotThrowGrenade(_pendingBotGrenadeHoldSeconds, _pendingBotGrenadeAimPoint))
            {
                _pendingBotGrenadeWeaponId = -1;
                _pendingBotGrenadeRestoreWeaponId = -1;
                _nextBotGrenadeDecisionAt = Time.time + 14f;
            }
            return;
        }

        if (Time.time < _nextBotGrenadeDecisionAt) return;
        // Decisions are rolled every 1.5 s with a 45% chance to continue, so a bot in range tries
        // about once every 3.3 s on average.
        _nextBotGrenadeDecisionAt = Time.time + 1.5f;

        bool enemyAlive = IsLiveTransform(enemy);
        if (UnityEngine.Random.value > 0.45f) return;

        Vector3 intelTarget;
        if (enemyAlive)
            intelTarget = enemy.position;
        else if (!TryGetRecentEnemyIntel(3.5f, out intelTarget))
            return;

        float d = Vector3.Distance(transform.position, intelTarget);
        // Throws are only considered for targets 6 to 22 units away.
        if (d < 6f || d > 22f) return;
        if (IsBombBotSession())
        {
            BombManager bmNade = BombManager.Instance;
            if (bmNade == null || !string.Equals(bmNade.ServerPhase, "active", StringComparison.OrdinalIgnoreCase)) return;
            // In bomb sessions: no throws outside the active phase, none by a carrier before the
            // plant, and none while this bot is defusing.
            if (_movement != null && _movement.hasBomb && !GameManager.instance.IsBombPlanted) return;
            if (bmNade.IsBotDefuseActive(BotPlayerId)) return;
        }

        Vector3 smokeAimWorld = Vector3.zero;
        bool allyNeedsSmoke = TryGetTacticalSmokeAimPoint(intelTarget, d, out smokeAimWorld);
        // Smoke goes first when an ally needs it. Otherwise HE is used within 12 units and Flash
        // beyond, and the other kind is the fallback if the first cannot be equipped.
        GrenadeKind combatKind = allyNeedsSmoke ? GrenadeKind.Smoke : (d <= 12f ? GrenadeKind.HE : GrenadeKind.Flash);
        GrenadeKind[] kindOrder = allyNeedsSmoke
            ? new[] { GrenadeKind.Smoke, GrenadeKind.Flash, GrenadeKind.HE }
            : (combatKind == GrenadeKind.HE
                ? new[] { GrenadeKind.HE, GrenadeKind.Flash }
                : new[] { GrenadeKind.Flash, GrenadeKind.HE });
        // The weapon to restore is the current weapon if it is not a grenade, else the last
        // firearm.
        int savedWeaponId = wm.GetLastFirearmWeaponId();
        if (wm.CurrentWeapon != null)
        {
            PlayerWeapon curFw = wm.CurrentWeapon.GetComponent<PlayerWeapon>();
            if (curFw != null && !GrenadeUtil.IsGrenadeWeapon(curFw))
                savedWeaponId = curFw.WeaponID;
        }

        int grenadeWid = -1;
        for (int ki = 0; ki < kindOrder.Length; ki++)
        {
            if (!wm.EquipGrenadeByKind(kindOrder[ki])) continue;
            PlayerWeapon gw = wm.CurrentWeapon != null
                ? wm.CurrentWeapon.GetComponent<PlayerWeapon>()
                : null;
            if (gw == null || !GrenadeUtil.IsGrenadeWeapon(gw)) break;
            grenadeWid = gw.WeaponID;
            break;
        }

        if (grenadeWid < 0) return;

        // Far throws are held WallProbeRadius seconds, near ones 0.1 s.
        float holdBack = d > 12f ? WallProbeRadius : 0.1f;
        Vector3 throwAim;
        // The aim follows the grenade actually equipped. If Smoke was wanted but Flash or HE was
        // equipped instead, the bot aims at the enemy, not the smoke point.
        if (GrenadeUtil.GetKind(wm.CurrentWeapon.GetComponent<PlayerWeapon>()) == GrenadeKind.Smoke)
        {
            throwAim = smokeAimWorld;
        }
        else
        {
            throwAim = intelTarget + Vector3.up * 1.05f;
            if (enemyAlive)
            {
                PlayerMovementController emApe = enemy.GetComponent<PlayerMovementController>()
                                                 ?? enemy.GetComponentInParent<PlayerMovementController>();
                if (emApe != null)
                {
                    Vector3 vel = emApe.GetMovementVelocity();
                    vel.y = 0f;
                    // Lead scales with distance and is capped at 1.2 s. Example: at 15 units the
                    // lead is 0.75 s, so an enemy moving 4 units/s is aimed 3 units ahead.
                    float lead = Mathf.Clamp(d / 20f, 0f, 1.2f);
                    throwAim += vel * lead;
                }
            }
        }

        _pendingBotGrenadeWeaponId = grenadeWid;
        _pendingBotGrenadeRestoreWeaponId = savedWeaponId;
        // The throw happens after a random delay of NavMeshRepathInterval to 0.65 s, and the whole
        // attempt expires 3 s from now.
        _pendingBotGrenadeThrowAt = Time.time + UnityEngine.Random.Range(NavMeshRepathInterval, 0.65f);
        _pendingBotGrenadeExpiresAt = Time.time + 3f;
        _pendingBotGrenadeHoldSeconds = holdBack;
        _pendingBotGrenadeAimPoint = throwAim;
    }

    /// <summary>
    /// Decides whether a smoke would help and where to aim it, for enemies 10 to 22 units away. In
    /// an active bomb round it screens the bomb or plant site. Otherwise it screens the enemy when
    /// the bot's health or armor is low.
    /// </summary>
    private bool TryGetTacticalSmokeAimPoint(Vector3 enemyPosition, float distance, out Vector3 aimPoint)
    {
        aimPoint = Vector3.zero;
        if (distance < 10f || distance > 22f) return false;

        if (IsBombBotSession())
        {
            BombManager bm = BombManager.Instance;
            GameManager gm = GameManager.instance;
            if (bm != null && gm != null && string.Equals(bm.ServerPhase, "active", StringComparison.OrdinalIgnoreCase))
            {
                Vector3 bombTarget = Vector3.zero;
                // A planted bomb reporting a zero position falls back to the last planted
                // position. A carrier before the plant gets no bomb target, which leads on to the
                // health/armor rule.
                if (gm.IsBombPlanted)
                {
                    bombTarget = bm.GetBombPositionOrZero();
                    if (bombTarget.sqrMagnitude < 0.01f) bombTarget = bm.LastPlantedWorldPos;
                }
                else if (_movement != null && !_movement.hasBomb)
                {
                    int slot = BotNavSync.SlotFromBotId(BotPlayerId);
                    if (BmBotNavRoute.TryGetTeamPlantGoalForBot(transform.position, BotPlayerId, slot, out Vector3 plantGoal, out _) ||
                        BmBotNavRoute.TryGetNearestPlantSite(transform.position, out plantGoal, out _))
                        bombTarget = plantGoal;
                }

                // The site must be within 28 units of the bot (784) and the enemy within 18 units
                // of the site (324). The smoke then lands 65% of the way from the bot's chest to
                // the site.
                if (bombTarget.sqrMagnitude > 0.01f &&
                    (transform.position - bombTarget).sqrMagnitude <= 784f &&
                    (enemyPosition - bombTarget).sqrMagnitude <= 324f)
                {
                    aimPoint = Vector3.Lerp(transform.position + Vector3.up * 1.2f, bombTarget, 0.65f);
                    return true;
                }
            }
        }

        // Health at or below 55 or armor at or below 20 puts the smoke on the bot-to-enemy line,
        // NavMeshRepathIntervalBm of the way toward the enemy.
        if (_stats != null &&
            (_stats.PlayerHealth <= 55 || _stats.PlayerArmor <= 20))
        {
            aimPoint = Vector3.Lerp(
                transform.position + Vector3.up * BotSeparationRadius,
                enemyPosition + Vector3.up * 1.2f,
                NavMeshRepathIntervalBm);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Up to four times a second, reports at most two enemies this bot can see to the radar. Blue
    /// bots also report the bomb.
    /// </summary>
    private void ReportSpottedEnemiesOnRadar()
    {
        if (_stats == null || !_stats.isAlive || _stats.PlayerHealth <= 0) return;
        if (Time.time < _radarReportTimer) return;
        _radarReportTimer = Time.time + 0.25f;

        // The scene search for the radar is cached and redone when the cache is empty or older
        // than 4 s of unscaled time.
        if (_cachedRadarManager == null || Time.unscaledTime - _cachedRadarManagerAt > 4f)
        {
            _cachedRadarManager = UnityEngine.Object.FindFirstObjectByType<RadarManager>();
            _cachedRadarManagerAt = Time.unscaledTime;
        }

        RadarManager radar = _cachedRadarManager;
        if (radar == null) return;

        Vector3 eye = transform.position + Vector3.up * 1.5f;
        int reported = 0;

        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            MultiplayerPlayer mp = kv.Value;
            // Skips self, teammates and team 0.
            if (mp == null || mp.ID == BotPlayerId || mp.GetTeam() == BotTeam || mp.GetTeam() == 0) continue;
            if (!IsEligibleCombatTarget(mp)) continue;

            Transform t = ResolvePlayerTransform(mp);
            if (t == null || !IsLiveTransform(t)) continue;
            // 11025 is 105 squared, so only enemies within 105 units are checked. The cheaper cone
            // test runs before the sight test.
            if ((t.position - transform.position).sqrMagnitude > 11025f) continue;
            if (!IsWithinRadarVisionCone(eye, t)) continue;
            if (!BotSeesTarget(eye, t)) continue;

            radar.ReportAllySpottedEnemy(mp.ID, BotPlayerId, t.position);
            reported++;
            if (reported >= 2) break;
        }

        if (BotTeam == MultiplayerTeams.Team.blue)
            ReportSpottedBombOnRadar(radar, eye);
    }

    /// <summary>
    /// A horizontal cone with a dot product of at least 0.5 means within 60 degrees either side of
    /// facing. A target straight above or below, or a zero forward vector, is outside the cone.
    /// </summary>
    private bool IsWithinRadarVisionCone(Vector3 eye, Transform target)
    {
        Vector3 fwd = transform.forward;
        fwd.y = 0f;
        Vector3 to = target.position - eye;
        to.y = 0f;
        if (fwd.sqrMagnitude < 0.001f || to.sqrMagnitude < 0.001f)
            return false;

        fwd.Normalize();
        to.Normalize();
        return Vector3.Dot(fwd, to) >= 0.5f;
    }

    /// <summary>
    /// Reports the bomb when bomb mode is active, its radar position is known, it is within 105
    /// units, and the bot has line of sight to a point NavMeshRepathInterval above it.
    /// </summary>
    private void ReportSpottedBombOnRadar(RadarManager radar, Vector3 eye)
    {
        if (radar == null || GameManager.instance == null || !GameManager.instance.IsBombGameModeActive()) return;
        BombManager bm = BombManager.Instance;
        if (bm == null) return;
        if (!bm.TryGetRadarBombPosition(out Vector3 bombPos, out bool bombPlanted)) return;
        if ((bombPos - transform.position).sqrMagnitude > 11025f) return;

        Vector3 bombEye = bombPos + Vector3.up * NavMeshRepathInterval;
        if (!BotSeesWorldPoint(eye, bombEye)) return;

        radar.ReportAllySpottedBomb();
    }

    /// <summary>
    /// Line of sight to a point counts as clear when no collider on the LOS mask lies between them,
    /// ignoring triggers. Points closer than 0.05 count as seen, which also avoids dividing by
    /// zero.
    /// </summary>
    private bool BotSeesWorldPoint(Vector3 eye, Vector3 target)
    {
        Vector3 to = target - eye;
        float dist = to.magnitude;
        if (dist < 0.05f) return true;
        int mask = GetLosMask();
        return !Physics.Raycast(eye, to / dist, dist, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Picks a new patrol point outside bomb sessions, at most every 4 s unless forced. Order of
    /// tries: spawn-route patrol point, a team hotspot, then a random navmesh point. ResetNavPath
    /// makes the next steering step path to the new point.
    /// </summary>
    private void RetargetPatrol(bool force = false)
    {
        if (IsBombBotSession())
            return;
        if (!force && Time.time < _patrolRetargetTimer) return;
        // The timer advances even if every source fails, in which case the old _patrolPoint stays.
        _patrolRetargetTimer = Time.time + 4f;

        int slot = BotNavSync.SlotFromBotId(BotPlayerId);
        if (TryGetSpawnPatrolPoint(slot, out Vector3 spawnPatrol) && HasUsableNavPath(spawnPatrol))
        {
            _patrolPoint = spawnPatrol;
            ResetNavPath();
            return;
        }

        if (BotNavSync.TryGetTeamHotspot(BotTeam, 9f, out Vector3 hotspot) &&
            HasUsableNavPath(hotspot))
        {
            _patrolPoint = hotspot;
            ResetNavPath();
            return;
        }

        if (TryPickRandomNavMeshPatrolPoint(out Vector3 picked))
        {
            _patrolPoint = picked;
            ResetNavPath();
        }
    }

    /// <summary>
    /// Tries up to 8 random points within 9 units on each horizontal axis around the bot's navmesh
    /// position. Each is snapped within 4 units, and the first with a usable path is returned.
    /// </summary>
    private bool TryPickRandomNavMeshPatrolPoint(out Vector3 point)
    {
        point = Vector3.zero;
        if (!NavMesh.SamplePosition(transform.position, out NavMeshHit seed, NavSampleRadius(), NavFilterAllAreas()))
            return false;

        for (int i = 0; i < 8; i++)
        {
            Vector3 guess = seed.position + new Vector3(
                UnityEngine.Random.Range(-9f, 9f),
                0f,
                UnityEngine.Random.Range(-9f, 9f));
            if (NavMesh.SamplePosition(guess, out NavMeshHit hit, 4f, NavFilterAllAreas()) &&
                HasUsableNavPath(hit.position))
            {
                point = hit.position;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a goal for leaving spawn and never fails. It runs down a cascade of route sources
    /// and finally falls back to the bot's navmesh position or a point 4 units ahead.
    /// </summary>
    private Vector3 PickSpawnExitPoint()
    {
        int slot = BotNavSync.SlotFromBotId(BotPlayerId);

        // Bomb sessions try the spawn-exit waypoint, then (blue only) a patrol point, then a plant
        // goal. Other sessions try the spawn patrol point.
        if (IsBombBotSession())
        {
            if (BmBotNavRoute.TryGetSpawnExitWaypointForBot(
                    BotTeam, BotPlayerId, slot, transform.position, out Vector3 waypoint) &&
                HasUsableNavPath(waypoint))
            {
                return waypoint;
            }

            if (BotTeam == MultiplayerTeams.Team.blue &&
                BmBotNavRoute.TryGetPatrolPointForBot(BotPlayerId, slot, out Vector3 bluePatrol) &&
                HasUsableNavPath(bluePatrol))
            {
                return bluePatrol;
            }

            if (BmBotNavRoute.TryGetNavPlantGoalForBot(transform.position, BotPlayerId, slot, out Vector3 emergencyPlant, out _) &&
                HasUsableNavPath(emergencyPlant))
            {
                return emergencyPlant;
            }
        }
        else if (TryGetSpawnPatrolPoint(slot, out Vector3 spawnPatrol) && HasUsableNavPath(spawnPatrol))
        {
            return spawnPatrol;
        }

        // Last routed option: the exit waypoint toward the enemy spawn.
        if (BmBotNavRoute.TryGetEnemySpawnPoint(BotTeam, slot, out Vector3 enemySpawn) &&
            BmBotNavRoute.TryGetSpawnExitWaypointForBot(
                BotTeam, BotPlayerId, slot, transform.position, enemySpawn, out Vector3 entryRoute) &&
            HasUsableNavPath(entryRoute))
        {
            return entryRoute;
        }

        if (TryPickRandomNavMeshPatrolPoint(out Vector3 picked))
            return picked;

        if (NavMesh.SamplePosition(transform.position, out NavMeshHit seed, NavSampleRadius(), NavFilterAllAreas()))
            return seed.position;

        return transform.position + transform.forward * 4f;
    }

    /// <summary>
    /// Finds a patrol point from the route sources, treating near-zero results as missing. The
    /// order is: the team patrol route, the exit route toward the enemy spawn, the warmup rush
    /// route, then the spawn lists — opposing team first, then deathmatch, then own team.
    /// </summary>
    private bool TryGetSpawnPatrolPoint(int slot, out Vector3 point)
    {
        point = Vector3.zero;
        Vector3 selfPos = transform.position;
        if (BotPatrolRoute.TryGetNextPoint(BotTeam, BotPlayerId, slot, selfPos, out point) &&
            point.sqrMagnitude > 0.01f)
        {
            return true;
        }

        if (BmBotNavRoute.TryGetEnemySpawnPoint(BotTeam, slot, out Vector3 enemySpawn) &&
            BmBotNavRoute.TryGetSpawnExitWaypointForBot(
                BotTeam, BotPlayerId, slot, selfPos, enemySpawn, out Vector3 routePoint) &&
            routePoint.sqrMagnitude > 0.01f)
        {
            point = routePoint;
            return true;
        }

        if (BmBotNavRoute.TryGetWarmupRushWaypoint(selfPos, BotTeam, slot, out Vector3 warmupRoute) &&
            warmupRoute.sqrMagnitude > 0.01f)
        {
            point = warmupRoute;
            return true;
        }

        GameManager gm = GameManager.instance;
        if (gm == null) return false;
        var primary = BotTeam == MultiplayerTeams.Team.red ? gm.BlueTeamSpawns : gm.RedTeamSpawns;
        if (TryPickSpawnPatrolPoint(primary, slot, out point)) return true;
        if (TryPickSpawnPatrolPoint(gm.DeathMatchSpawns, slot, out point)) return true;
        var fallback = BotTeam == MultiplayerTeams.Team.red ? gm.RedTeamSpawns : gm.BlueTeamSpawns;
        return TryPickSpawnPatrolPoint(fallback, slot, out point);
    }

    /// <summary>
    /// Refines a goal for team matches. A spawn gate is resolved first, then the next patrol-route
    /// point toward the goal replaces it when there is one, then a per-bot offset spreads bots
    /// apart. A zero goal is left as it is.
    /// </summary>
    public void ApplyTdmRoutedGoal(int slot, ref Vector3 goal)
    {
        if (goal.sqrMagnitude < 0.01f)
            return;
        BmBotNavRoute.ResolveSpawnGateGoal(transform.position, BotTeam, BotPlayerId, slot, ref goal);
        if (BotPatrolRoute.TryGetNextPointToward(
                BotTeam, BotPlayerId, slot, transform.position, goal, out Vector3 fromRoute) &&
            fromRoute.sqrMagnitude > 0.01f)
        {
            goal = fromRoute;
        }

        BotNavVariety.ApplyGoalOffset(BotPlayerId, slot, ref goal);
    }

    /// <summary>
    /// Picks a spawn point, snapped to the navmesh, that rotates with slot and with a phase that
    /// changes every 8 s. Example: 4 spawns, slot 2, time 17 s gives phase 2 and start index 0.
    /// Null entries are skipped.
    /// </summary>
    private bool TryPickSpawnPatrolPoint(GameObject[] spawns, int slot, out Vector3 point)
    {
        point = Vector3.zero;
        if (spawns == null || spawns.Length == 0) return false;

        int phase = Mathf.FloorToInt(Time.time / 8f);
        for (int i = 0; i < spawns.Length; i++)
        {
            int index = Mathf.Abs(slot + phase + i) % spawns.Length;
            GameObject spawn = spawns[index];
            if (spawn == null) continue;
            point = SnapGoalToNavMesh(spawn.transform.position);
            return true;
        }

        return false;
    }
    /// <summary>
    /// Turns a goal into the point the bot steers toward. It tries the navmesh move point for the
    /// snapped goal, then for a wider resample, then returns the bot's own navmesh position.
    /// Vector3.zero means nothing was found.
    /// </summary>
    private Vector3 ComputeSteeringGoal(Vector3 goal, float stopDist)
    {
        goal = SnapGoalToNavMesh(goal);
        Vector3 steer = GetNavMeshMovePoint(goal);
        // A zero steer point means no nav steering was found. A goal that snapped to the navmesh
        // is retried from a wider navmesh sample.
        if (steer.sqrMagnitude > 0.01f)
            return steer;

        if (goal.sqrMagnitude > 0.01f && NavMesh.SamplePosition(goal, out NavMeshHit snap, NavSampleRadiusWide(), NavFilterAllAreas()))
        {
            steer = GetNavMeshMovePoint(snap.position);
            if (steer.sqrMagnitude > 0.01f)
                return steer;
        }

        // Standing on its own navmesh point gives callers a non-zero result when no route toward
        // the goal exists.
        if (NavMesh.SamplePosition(transform.position, out NavMeshHit selfSnap, NavSampleRadius(), NavFilterAllAreas()))
            return selfSnap.position;

        return Vector3.zero;
    }
}
