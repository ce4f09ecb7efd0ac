/*
 * Drives a bot's per-frame behaviour on the client that runs it. It picks and remembers an enemy
 * to chase, keeps ammo topped up, and sets the bot up as a third-person body with no camera.
 * Update routes control by role: server-controlled bots only retry setup, non-master clients only
 * sync loadouts, and the master runs either the bomb brain or the team-deathmatch brain. The chase
 * target, aggro deadline and last-seen position are shared by target acquisition, damage
 * reactions, sleep checks and both brains. Throttled frames replay the last computed movement
 * intent instead of thinking again.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.AI;

public partial class ClientBotController : MonoBehaviour
{
    /// <summary>
    /// Refills every inventory weapon except empty slots and grenades, so a bot never runs dry. A
    /// weapon with Ammoleft 0 and ClipSize 0 gets Max(1, 0) = 1 round. A weapon with no clips gets
    /// the prefab-based count from GetWeaponClipCount.
    /// </summary>
    void NormalizeBotAmmoState()
    {
        if (_weaponManager?.PlayerInventory == null)
            return;

        for (int i = 0; i < _weaponManager.PlayerInventory.Count; i++)
        {
            var w = _weaponManager.PlayerInventory[i]?.GetComponent<PlayerWeapon>();
            if (w == null || w.CurrentMode == PlayerWeapon.WeaponType.NoWeapon || GrenadeUtil.IsGrenadeWeapon(w))
                continue;

            if (w.Ammoleft <= 0)
                w.Ammoleft = Mathf.Max(1, w.ClipSize);
            if (w.Clips <= 0)
                w.Clips = GetWeaponClipCount(w.WeaponID);
        }
    }

    /// <summary>
    /// Looks up the clip size on the weapon's first-person prefab, using the weapon id as an index
    /// into GameManager's weapon table. It returns 30 when the table is missing, the id is out of
    /// range, or the prefab has no PlayerWeapon.
    /// </summary>
    static int GetWeaponClipSize(int weaponId)
    {
        var gm = GameManager.instance;
        if (gm?.AllGameWeapons == null || weaponId < 0 || weaponId >= gm.AllGameWeapons.Length)
            return 30;

        var prefab = gm.AllGameWeapons[weaponId]?.FirstPersonPrefab;
        var weapon = prefab != null ? prefab.GetComponent<PlayerWeapon>() : null;
        return weapon != null ? weapon.ClipSize : 30;
    }

    /// <summary>
    /// Uses the same prefab lookup as GetWeaponClipSize but floors the result at 6. A prefab with 4
    /// clips yields 6, one with 10 yields 10, and any failed lookup also yields 6.
    /// </summary>
    static int GetWeaponClipCount(int weaponId)
    {
        var gm = GameManager.instance;
        if (gm?.AllGameWeapons == null || weaponId < 0 || weaponId >= gm.AllGameWeapons.Length)
            return 6;

        var prefab = gm.AllGameWeapons[weaponId]?.FirstPersonPrefab;
        var weapon = prefab != null ? prefab.GetComponent<PlayerWeapon>() : null;
        int clips = weapon != null ? weapon.Clips : 0;
        return Mathf.Max(6, clips);
    }
    
    /// <summary>
    /// Marks the stats as a live client bot on BotTeam and turns off first-person pieces while
    /// showing the third-person model. It then links the network slot to this object and names the
    /// object.
    /// </summary>
    void ConfigureAsBot()
    {
        if (_stats != null)
        {
            _stats.IsClientBot = true;
            _stats.PlayerTeam = BotTeam;
            _stats.isAlive = true;
        }

        if (_movement != null)
        {
            if (_movement.PlayerCamera != null)
                _movement.PlayerCamera.gameObject.SetActive(false);
            if (_movement.PlayerMouseLook != null)
                _movement.PlayerMouseLook.enabled = false;
            if (_movement.PlayerLegs != null)
                _movement.PlayerLegs.SetActive(false);
        }

        if (_tpc != null)
            _tpc.ShowPlayerModel(true);

        // The true argument includes inactive children, so cameras that are currently switched off
        // are caught as well.
        foreach (var cam in GetComponentsInChildren<Camera>(true))
        {
            cam.enabled = false;
            cam.gameObject.SetActive(false);
        }

        // Unity expects a single active AudioListener in a scene, so any listener on the bot is
        // removed.
        foreach (var listener in GetComponentsInChildren<AudioListener>(true))
            Object.Destroy(listener);

        // TagObject lets code holding the network player record reach this GameObject.
        if (MultiplayerNetwork.allPlayers.TryGetValue(BotPlayerId, out var slot))
        {
            slot.TagObject = gameObject;
            slot.IsInactive = true;
        }

        // Falls back to a generated name when the slot is missing: BotPlayerId 7 becomes "Bot_7".
        gameObject.name = MultiplayerNetwork.allPlayers.TryGetValue(BotPlayerId, out var bot)
            ? bot.NickName
            : $"Bot_{BotPlayerId}";
    }

    /// <summary>Cached chase target — reuse until dead or mode/LOS revalidation.</summary>
    public Transform AcquireChaseTarget()
    {
        // Searches run at most once every 0.12 s. In between, a live cached target is returned.
        // While aggro lasts, the cached field is returned as it stands; otherwise the result is
        // null.
        if (Time.time < _nextChaseTargetSearchAt)
        {
            if (_chaseTarget != null && IsLiveTransform(_chaseTarget))
                return _chaseTarget;
            if (Time.time < _aggroUntil)
                return _chaseTarget;
            return null;
        }

        // A visible enemy refreshes the intel and restarts a 9 s aggro window. The proximity
        // fallback below refreshes position and time but leaves _aggroUntil unchanged, so it
        // cannot extend pursuit.
        _nextChaseTargetSearchAt = Time.time + 0.12f;
        var visible = FindChaseTarget();
        if (visible != null)
        {
            _chaseTarget = visible;
            _lastSeenEnemyPos = visible.position;
            _lastSeenEnemyAt = Time.time;
            _aggroUntil = Time.time + 9f;
            return visible;
        }

        if (_chaseTarget != null && IsLiveTransform(_chaseTarget) && Time.time < _aggroUntil)
            return _chaseTarget;

        if (Time.time < _aggroUntil)
        {
            var nearby = FindProximityEnemy(transform.position);
            if (nearby != null)
            {
                _chaseTarget = nearby;
                _lastSeenEnemyPos = nearby.position;
                _lastSeenEnemyAt = Time.time;
                return nearby;
            }
        }

        // Once aggro expires with nothing visible, the target is dropped, which lets
        // ShouldDistantBotSleep consider sleeping again.
        _chaseTarget = null;
        return null;
    }

    public bool TryGetRecentEnemyIntel(float maxAge, out Vector3 position)
    {
        // A position within 0.1 m of the origin counts as no intel, and a negative age is
        // rejected. Example: seen at t=10.0, now 12.5, maxAge 3 gives age 2.5, so it returns true.
        float age = Time.time - _lastSeenEnemyAt;
        if (_lastSeenEnemyPos.sqrMagnitude > 0.01f && age >= 0f && age <= maxAge)
        {
            position = _lastSeenEnemyPos;
            return true;
        }

        position = default;
        return false;
    }

    /// <summary>
    /// Called on master when an enemy player damages this bot.
    /// </summary>
    public void ReactToDamageFrom(int attackerPhotonId)
    {
        // Runs only on the master, only for bots this client drives, and ignores self-damage.
        if (!MultiplayerNetwork.isMasterClient || IsServerControlledBot || attackerPhotonId == BotPlayerId)
            return;

        var attacker = MultiplayerNetwork.FindPlayer(attackerPhotonId);
        // Attackers with no team or on the bot's own team are ignored, so friendly or unassigned
        // damage never sets a target.
        if (attacker == null || attacker.GetTeam() == MultiplayerTeams.Team.None || attacker.GetTeam() == BotTeam)
            return;

        var t = ResolvePlayerTransform(attacker);
        if (!IsLiveTransform(t))
            return;

        _chaseTarget = t;
        _lastSeenEnemyPos = t.position;
        _lastSeenEnemyAt = Time.time;
        // Aggro memory is a fixed 9 s in bomb sessions and TdmAggroMemorySec otherwise.
        _aggroUntil = Time.time + (IsBombBotSession() ? 9f : TdmAggroMemorySec);
        // These resets make the next AcquireChaseTarget search immediately, force a repath on the
        // next team-deathmatch think, and wake a sleeping bot. Clearing both cached intents stops
        // throttled frames from replaying movement that ignores the attacker.
        _nextChaseTargetSearchAt = Time.time;
        _repathTimer = 0f;
        _distantSleeping = false;
        _distantSleepCheckAt = 0f;
        _hasTdmCachedIntent = false;
        _hasLastBombMoveIntent = false;
    }

    /// <summary>
    /// Hunt objective when the shooter left FOV or is still visible — keeps pathing toward last known position.
    /// </summary>
    public bool TryGetAggroPursuitGoal(out Vector3 goal)
    {
        // Prefers the live target's current position. Once it is gone, the bot keeps heading to
        // the last seen spot until _aggroUntil passes.
        if (_chaseTarget != null && IsLiveTransform(_chaseTarget) && Time.time < _aggroUntil)
        {
            goal = _chaseTarget.position;
            return true;
        }

        if (Time.time < _aggroUntil && _lastSeenEnemyPos.sqrMagnitude > 0.01f)
        {
            goal = _lastSeenEnemyPos;
            return true;
        }

        goal = default;
        return false;
    }

    public bool HasBombObjective() => _movement != null && _movement.hasBomb;

    public bool IsBotWeaponActionInProgress
    {
        get
        {
            // A pending grenade id of 0 or more counts as in progress even before the grenade is
            // equipped.
            if (_pendingBotGrenadeWeaponId >= 0)
                return true;
            var wm = _weaponManager ?? _stats?.PlayerWeaponManager;
            var cur = wm?.CurrentWeapon != null ? wm.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
            return cur != null && GrenadeUtil.IsGrenadeWeapon(cur);
        }
    }

    public void EnsureRangedWeaponEquipped()
    {
        // Skipped during grenade actions so switching to a ranged weapon does not cancel a throw.
        if (IsBotWeaponActionInProgress)
            return;
        EnsureBotRangedWeaponEquipped();
    }

    bool ShouldDistantBotSleep()
    {
        // Never sleeps mid off-mesh-link, while carrying a bomb or after a plant in bomb sessions,
        // or while holding any target, ally or aggro.
        if (_navLinkTraversalStarted || (_navAgent != null && _navAgent.enabled && _navAgent.isOnOffMeshLink))
            return false;
        if (IsBombBotSession() && (HasBombObjective() || GameManager.instance?.IsBombPlanted == true))
            return false;

        if (_chaseTarget != null || _allyFollowTarget != null || Time.time < _aggroUntil)
            return false;

        // The distance check result is reused until the next check: every 0.75 s in bomb sessions
        // and 0.45 s otherwise.
        if (Time.time < _distantSleepCheckAt)
            return _distantSleeping;

        _distantSleepCheckAt = Time.time + (IsBombBotSession() ? 0.75f : 0.45f);
        Vector3 pos = transform.position;
        float nearestSq = float.MaxValue;
        foreach (var stats in BotNavSync.GetCachedLivePlayerStats())
        {
            if (stats == null || !stats.isAlive || stats.gameObject == gameObject)
                continue;
            float d = (stats.transform.position - pos).sqrMagnitude;
            if (d < nearestSq)
                nearestSq = d;
        }

        // Sleeps when the nearest other live player is beyond the range. With no other live
        // players, nearestSq stays at float.MaxValue, so the bot sleeps.
        _distantSleeping = nearestSq > BotDistantSleepRangeSq;
        return _distantSleeping;
    }

    void Update()
    {
        // Server-controlled bots only retry readiness and keep their model visible, each at most
        // every 0.5 s.
        if (IsServerControlledBot)
        {
            if (!_ready && Time.time >= _nextEnsureReadyAt)
            {
                _nextEnsureReadyAt = Time.time + 0.5f;
                EnsureBotReady();
            }
            if (Time.time >= _nextServerBotVisualCheckAt)
            {
                _nextServerBotVisualCheckAt = Time.time + 0.5f;
                EnsureServerBotModelVisible();
            }
            return;
        }

        if (!MultiplayerNetwork.inRoom)
            return;
        // Non-master clients do no AI and only re-apply shop and grenade loadouts from properties
        // every 0.5 s.
        if (!MultiplayerNetwork.isMasterClient)
        {
            if (Time.time >= _nextBotGrenadeLoadoutSyncAt)
            {
                _nextBotGrenadeLoadoutSyncAt = Time.time + 0.5f;
                ApplyBotShopLoadoutFromProps(GameManager.instance);
                ApplyBotGrenadeLoadoutFromProps();
            }
            return;
        }

        if (_stats == null || !_stats.isAlive)
        {
            // Dead bots have their agent disabled so it stops steering the body.
            if (_navAgent != null)
                _navAgent.enabled = false;
            return;
        }

        if (!_ready || !_loadoutInitialized || !HasActiveBotNavAgent())
        {
            if (Time.time >= _nextEnsureReadyAt)
            {
                _nextEnsureReadyAt = Time.time + 0.5f;
                EnsureBotReady();
            }
        }

        if (!HasActiveBotNavAgent())
            return;

        ReportSpottedEnemiesOnRadar();
        UpdateBotNavLinkTraversal();

        // A sleeping bot still holds position, which keeps its locomotion inputs updated.
        if (ShouldDistantBotSleep())
        {
            RunLocomotionFromIntent(BotMoveIntent.Hold());
            return;
        }

        var gm = GameManager.instance;
        if (IsBombBotSession())
        {
            if (ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput())
            {
                // While the shop takes input, bots think on one frame in three, staggered by id.
                // BotPlayerId 4 runs only when frameCount % 3 == 1.
                if (BotPlayerId % 3 != Time.frameCount % 3)
                    return;
            }

            var bm = BombManager.Instance;
            string phase = bm != null ? bm.ServerPhase : "";
            // An empty or missing phase is treated the same as waiting, so the bot holds.
            if (string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(phase))
            {
                RunLocomotionFromIntent(BotMoveIntent.Hold());
                return;
            }

            if (string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase))
            {
                // During freeze the bot may auto-buy but never moves.
                if (BombBotSync.IsBotBuyWindowOpen() && BombBotSync.CanBotPurchaseNow(this))
                    BombBotBrain.TryAutoBuy(this);
                RunLocomotionFromIntent(BotMoveIntent.Hold());
                return;
            }

            // Carrying, defusing or a planted bomb marks this as bomb duty, which is passed to the
            // think throttle.
            bool bombDuty = _movement != null && _movement.hasBomb;
            if (bm != null && bm.IsBotDefuseActive(BotPlayerId))
                bombDuty = true;
            if (!bombDuty && bm != null)
            {
                var gmCheck = GameManager.instance;
                if (gmCheck?.IsBombPlanted == true)
                    bombDuty = true;
            }
            if (!BotNavSync.ShouldBotThinkThisFrame(BotPlayerId, bombDuty))
            {
                // On skipped frames the last bomb intent is replayed; failing that, the bot walks
                // to the current path goal.
                if (_hasLastBombMoveIntent)
                    ApplyCachedLocomotion(_lastBombMoveIntent);
                else if (_navPathGoal.sqrMagnitude > 0.01f)
                    ApplyCachedLocomotion(BotMoveIntent.Walk(_navPathGoal, BotSeparationRadius));
                return;
            }

            if (BombBotBrain.TryTick(this, out var bombMove))
            {
                _lastBombMoveIntent = bombMove;
                _hasLastBombMoveIntent = true;
                RunLocomotionFromIntent(bombMove);
                return;
            }

            // Brain failure in these phases uses the fallback move or holds. Other phases fall
            // through to the return below.
            if (string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "warmup", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "round_end", System.StringComparison.OrdinalIgnoreCase))
            {
                if (BombBotBrain.TryFallbackMoveIntent(this, out bombMove))
                {
                    RunLocomotionFromIntent(bombMove);
                    return;
                }
                RunLocomotionFromIntent(BotMoveIntent.Hold());
                return;
            }
        }

        // Keeps bomb sessions out of the team-deathmatch logic whatever the phase.
        if (IsBombBotSession())
            return;

        // A bot engaging with line of sight flags this to the throttle, which receives it as the
        // thinking argument.
        bool brainEngagePeek = (_tdmCachedEngage != null && _tdmCachedEngageLos)
            || (_chaseTarget != null && _engageHasLos);
        bool brainCatchupThink = BotNavSync.ShouldBotThinkThisFrame(BotPlayerId, brainEngagePeek);
        if (!brainCatchupThink && _hasTdmCachedIntent)
        {
            ApplyCachedLocomotion(BuildTdmCachedIntent());
            return;
        }

        if (!brainCatchupThink)
            return;

        // On repath expiry the ally and chase targets are refreshed. Without an enemy, the bot
        // heads for a team hotspot only if the direct path is clear, and otherwise picks a patrol
        // point.
        float scaledDt = Time.deltaTime;
        _repathTimer -= scaledDt;
        if (_repathTimer <= 0f)
        {
            _repathTimer = TdmBotBrain.RepathIntervalSec;
            _allyFollowTarget = FindAllyFollowTarget();
            _chaseTarget = FindChaseTarget();
            if (_chaseTarget == null)
            {
                if (BotNavSync.TryGetTeamHotspot(BotTeam, 9f, out Vector3 hot)
                    && IsDirectPathClear(transform.position, hot, NavMeshRepathInterval))
                    _patrolPoint = hot;
                else
                    RetargetPatrol(false);
            }
        }

        // The context is passed by ref. Fields the brain changes are copied back only when TryTick
        // succeeds.
        var tdmCtx = new TdmBotBrain.TdmContext
        {
            bot = this,
            chaseTarget = _chaseTarget,
            allyFollow = _allyFollowTarget,
            patrolPoint = _patrolPoint,
            returnObjective = _returnObjective,
            lastSeenEnemyPos = _lastSeenEnemyPos,
            aggroUntil = _aggroUntil,
            reloadRetreatUntil = _reloadRetreatUntil,
            spawnWarmupUntil = _spawnWarmupUntil,
        };

        if (TdmBotBrain.TryTick(ref tdmCtx, out var tdmMove))
        {
            _returnObjective = tdmCtx.returnObjective;
            _lastSeenEnemyPos = tdmCtx.lastSeenEnemyPos;
            _aggroUntil = tdmCtx.aggroUntil;
            _engageHasLos = tdmCtx.engageHasLos;
            _tdmCachedMoveGoal = tdmMove.moveGoal;
            _tdmCachedStopDist = tdmMove.stopDist;
            _tdmCachedEngage = tdmMove.engageTarget;
            _tdmCachedWantFire = tdmMove.wantFire;
            _tdmCachedEngageLos = _engageHasLos;
            _tdmCachedAlly = _allyFollowTarget;
            _hasTdmCachedIntent = true;
            RunLocomotionFromIntent(tdmMove);

            // 3.2399998 is about 1.8 squared, so the return objective clears once the bot is
            // within about 1.8 m of it.
            if (_returnObjective.HasValue &&
                (transform.position - _returnObjective.Value).sqrMagnitude <= 3.2399998f)
                _returnObjective = null;

            // An idle bot with no engagement, ally or objective picks a new patrol point once the
            // patrol timer has passed.
            if (tdmMove.engageTarget == null && _allyFollowTarget == null && !_returnObjective.HasValue &&
                Time.time >= _patrolRetargetTimer)
                RetargetPatrol(true);

            return;
        }

        // A failed tick invalidates the cache so skipped frames do not replay a stale intent.
        _hasTdmCachedIntent = false;
    }

    BotMoveIntent BuildTdmCachedIntent()
    {
        // Combat is replayed only when the cached state both engaged and wanted to fire; otherwise
        // the bot walks to the cached goal.
        if (_tdmCachedEngage != null && _tdmCachedWantFire)
            return BotMoveIntent.Combat(_tdmCachedEngage);
        return BotMoveIntent.Walk(_tdmCachedMoveGoal, _tdmCachedStopDist);
    }

    void ApplyCachedLocomotion(BotMoveIntent intent)
    {
        if (_movement == null)
            return;

        // Re-applies the inputs from the last full locomotion pass; only the facing below is
        // recomputed.
        _movement.BotMoveInputX = _cachedMoveInputX;
        _movement.BotMoveInputY = _cachedMoveInputY;
        _movement.BotJumpRequested = _cachedJumpRequested;
        _movement.BotWantsCrouch = _botWantsCrouch;
        // Walk-only is lifted whenever there is an engage target.
        _movement.BotWalkOnly = _botWalkOnly && intent.engageTarget == null;
        _movement.BotAimWorldPoint = _cachedAimWorldPoint;
        _movement.BotCombatAim = _cachedCombatAim;

        // The bot faces a live engage target, otherwise its move goal. The yaw rate still follows
        // whether an engage target is set at all.
        Vector3 lookDir = intent.engageTarget != null && IsLiveTransform(intent.engageTarget)
            ? intent.engageTarget.position - transform.position
            : intent.moveGoal - transform.position;
        lookDir.y = 0f;
        float yawDps = intent.engageTarget != null
            ? (IsBombBotSession() ? 540f : 420f)
            : (IsBombBotSession() ? 360f : 300f);
        RotateBotTowards(lookDir, yawDps);
    }

    void RotateBotTowards(Vector3 lookDirection, float degreesPerSecond)
    {
        lookDirection.y = 0f;
        // Near-zero directions under 0.1 m are skipped to avoid LookRotation on a zero vector.
        if (lookDirection.sqrMagnitude < 0.01f)
            return;

        Quaternion target = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);
        // Turning is capped per frame: 420 deg/s at 60 fps allows 7 degrees.
        transform.rotation = Quaternion.RotateTowards(
            transform.rotation,
            target,
            degreesPerSecond * Time.deltaTime);
    }

    void UpdateTacticalStealthStance(Transform engageTarget, bool wantFire, bool engageHasLos)
    {
        // Camping bots keep whatever stance they already have.
        if (IsCamping())
            return;

        if (HasBombObjective() || IsBombObjectiveRushActive())
        {
            SetBotTacticalStance(false, false);
            return;
        }

        // Without an engage target, the nearest proximity enemy serves as the threat.
        var threat = engageTarget ?? FindProximityEnemy(transform.position);
        if (threat == null)
        {
            SetBotTacticalStance(false, false);
            return;
        }

        float dist = Vector3.Distance(transform.position, threat.position);
        // The stealth range is 14 m in bomb sessions and StealthEnemyRange otherwise.
        float stealthRange = IsBombBotSession() ? 14f : StealthEnemyRange;
        if (dist <= stealthRange && !wantFire)
        {
            SetBotTacticalStance(true, true);
            return;
        }

        // A target out of sight still triggers stealth up to 6 m beyond the stealth range.
        if (engageTarget != null && !engageHasLos && dist <= stealthRange + 6f)
        {
            SetBotTacticalStance(true, true);
            return;
        }

        if (wantFire && engageHasLos && dist <= FireRange)
        {
            // When firing with line of sight, the first flag is set only beyond about 1.87 m and
            // the second is always false.
            SetBotTacticalStance(dist > 1.8700001f, false);
            return;
        }

        SetBotTacticalStance(false, false);
    }

    bool IsBombObjectiveRushActive()
    {
        if (!IsBombBotSession() || GameManager.instance == null)
            return false;

        var bm = BombManager.Instance;
        if (bm == null)
            return false;

        if (GameManager.instance.IsBombPlanted)
            return true;

        if (_movement != null && _movement.hasBomb)
            return true;

        // A dropped bomb within 140 m counts as an objective to rush.
        if (WeaponDropManager.Instance != null &&
            WeaponDropManager.Instance.TryFindNearestBombDrop(transform.position, 140f, out _, out _))
            return true;

        // A carrier id of -1 means no one holds the bomb, which also counts as a rush.
        return bm.CarrierActorId == -1;
    }
}
