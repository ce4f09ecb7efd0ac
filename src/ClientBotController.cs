using System;
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Full local simulation for non-photon bot <see cref="PlayerStats"/> avatars (master client only).
/// </summary>
[DefaultExecutionOrder(-200)]
public partial class ClientBotController : MonoBehaviour
{
    public int BotPlayerId { get; private set; }
    public MultiplayerTeams.Team BotTeam { get; private set; }

    const float StopDistance = 2.2f;
    const float FollowStopDistance = 2.8f;
    const float RepathInterval = 0.2f;
    const float FireRange = 78f;
    const float BotVisionRange = 105f;
    const float BotRadarVisionHalfFovCos = 0.5f;
    const float EngageEnemyRange = 65f;
    const float FollowAllyRange = 52f;
    const float PatrolRadius = 9f;
    const float ReturnObjectiveReach = 1.8f;
    const float FlankAheadDistance = 5f;
    const float BotAimHeight = 1.25f;
    /// <summary>Max bot body/aim turn toward target direction while firing (degrees).</summary>
    const float FireFacingMaxAngle = 42f;
    const float StuckCheckInterval = 0.5f;
    const float StuckMoveThreshold = 0.15f;
    const float ProximitySenseRange = 80f;
    const float StealthEnemyRange = 38f;
    const float SpawnWarmupSec = 3.5f;
    const float NavMeshSampleRadius = 7f;
    const float NavMeshSampleRadiusBm = 8.5f;
    const float NavMeshRepathInterval = 0.35f;
    const float NavMeshRepathIntervalBm = 0.55f;
    static float _jumpLinksRefreshAt;

    NavMeshPath _navPath;
    /// <summary>Separate from <see cref="_navPath"/> so cover/path probes never fight the movement goal query.</summary>
    NavMeshPath _goalResolvePath;
    NavMeshAgent _navAgent;
    bool _navAgentWarningShown;
    bool _navAgentSettingsCaptured;
    float _navAgentBaseOffset;
    bool _navLinkTraversalStarted;
    float _navLinkTraversalStartedAt;
    float _navLinkTraversalDuration;
    Vector3 _navLinkTraversalStart;
    Vector3 _navLinkTraversalEnd;
    int _navCornerIndex;
    float _navPathTimer;
    Vector3 _navPathGoal;
    Vector3 _navRequestedGoal;
    /// <summary>Forward probe for walls / unwalkable terrain when no navmesh path is used.</summary>
    const float NavProbeDistance = 5f;
    const float WallProbeRadius = 0.24f;

    /// <summary>Walkable gap near bot: prefer <see cref="NavMesh.Raycast"/> vs stale bot-hint snap.</summary>
    bool _navWantsJumpGap;
    float _navGapJumpUntil;
    Vector3 _navGapJumpCorner;
    Vector3 _navGapJumpLanding;
    bool _navJumpIsExplicitLink;
    bool _traversingNavJumpLink;
    Vector3 _activeNavJumpLanding;
    Vector3 _lastNavGapJumpCorner;

    const float BotSeparationRadius = 1.35f;
    const float BotSeparationComfortDistance = 0.72f;
    Vector3 _smoothedSeparationVelocity;
    Vector3 _dbgSteerPoint;
    Vector3 _dbgMoveDir;

    /// <summary>Last non-zero World horizontal speed used to drive the Animator (valid while sprinting in-air).</summary>
    Vector3 _lastMoveLookDir;

    /// <summary>Sticky horizontal pick so bots do not flip W/D dance wiggle at intersections.</summary>
    Vector3 _stableMoveDir;
    float _stableMoveDirUntil;
    /// <summary>How long to keep <see cref="_stableMoveDir"/> locked after a decision. Long enough that a single early corner on a vertical climb cannot flick the bot to where it just came from.</summary>
    const float StableMoveDirHoldSec = 0.4f;

    const float NavPathLookAhead = 2.6f;
    /// <summary>Ignore micro-zigzag toward a path corner that only sidesteps a sub-unit offset off the axis. Lowered so leaning toward a side is respected.</summary>
    const float NavInteriorBiasMin = 0.2f;
    const float NavInteriorBiasMax = 1.15f;

    /// <summary>Remote bot avatars are Photon-owned; skip Animator work beyond this camera distance.</summary>
    const float RemoteBotAnimMaxDist = 95f;

    /// <summary>Beyond this horizontal distance, update remote-bot Animator on alternating frames (rotation phase).</summary>
    const float RemoteBotAnimStaggerDist = 55f;

    static Transform _cachedLocalViewTransform;
    static bool _liveCollisionsConfigured;

    /// <summary>Per-frame cache of session-mode flags (queried by every active bot every frame).</summary>
    static bool _cachedBombBotSession;
    static bool _cachedTdmBotSession;

    public PlayerMovementController Movement => _movement;
    public PlayerWeaponManager WeaponManager => _weaponManager;

    static void RefreshSessionModeCache()
    {
        int frame = Time.frameCount;
        // Mode flags are resolved once per frame and shared by every bot, whichever bot asks
        // first.
        if (_sessionModeCacheFrame == frame) return;
        _sessionModeCacheFrame = frame;
        GameManager gm = GameManager.instance;
        _cachedTdmBotSession = gm != null && gm.IsTdmGameMode();
        _cachedBombBotSession = BotNavSync.IsBombBotsActiveCachedForFrame();
    }

    static bool IsBombBotSession()
    {
        RefreshSessionModeCache();
        return _cachedBombBotSession;
    }

    static bool IsTdmBotSession()
    {
        RefreshSessionModeCache();
        return _cachedTdmBotSession;
    }

    static bool UsesSmartNavRecovery()
    {
        return IsBombBotSession() || IsTdmBotSession();
    }

    public float BotVisionRangePublic => BotVisionRange;

    public float FireRangePublic => FireRange;

    float NavSampleRadius()
    {
        // Bomb and deathmatch sessions sample wider (8.5 vs 7) and repath less often (0.55 vs
        // 0.35).
        if (!UsesSmartNavRecovery()) return NavMeshSampleRadius;
        return NavMeshSampleRadiusBm;
    }

    float NavSampleRadiusWide()
    {
        return NavSampleRadius() * 2f;
    }

    float NavRepathInterval()
    {
        if (!UsesSmartNavRecovery()) return NavMeshRepathInterval;
        return NavMeshRepathIntervalBm;
    }

    /// <summary>Navmesh agent id used by client bot surfaces (Humanoid when present).</summary>
    static int NavAgentTypeId()
    {
        // int.MinValue marks "not yet looked up". The result is static and reused for the rest of
        // the session.
        if (_navAgentTypeId != int.MinValue) return _navAgentTypeId;
        int n = NavMesh.GetSettingsCount();
        // Without a "Humanoid" entry, the first agent type is used, or 0 when no settings exist.
        int fallback = n > 0 ? NavMesh.GetSettingsByIndex(0).agentTypeID : 0;
        for (int i = 0; i < n; i++)
        {
            int id = NavMesh.GetSettingsByIndex(i).agentTypeID;
            string name = NavMesh.GetSettingsNameFromID(id);
            if (!string.IsNullOrEmpty(name) && string.Equals(name, "Humanoid", StringComparison.OrdinalIgnoreCase))
            {
                fallback = id;
                break;
            }
        }

        _navAgentTypeId = fallback;
        return _navAgentTypeId;
    }

    /// <summary>Bot queries keep the "Jump" area cheap but still slightly walkable so ground segments prefer shortest path.</summary>
    static NavMeshQueryFilter NavFilterAllAreas()
    {
        // ~0 allows every area, so links and raised areas are usable in probes.
        NavMeshQueryFilter f = new NavMeshQueryFilter { agentTypeID = NavAgentTypeId(), areaMask = ~0 };
        int jumpArea = NavMesh.GetAreaFromName("Jump");
        if (jumpArea >= 0)
        {
            // If the map has no "Jump" area, default area costs are kept.
            for (int i = 0; i < 32; i++)
                f.SetAreaCost(i, i == jumpArea ? 1.01f : 1.25f);
        }
        return f;
    }

    /// <summary>Prefer engine-authored <see cref="NavMeshLink"/> traversal for level bridges/jumps.</summary>
    static bool TryGetJumpLinkLanding(Vector3 from, Vector3 to, out Vector3 landing)
    {
        landing = Vector3.zero;
        // Tolerance is 1.35 m on each endpoint, compared squared as 1.8225.
        const float endpointMatchSq = 1.35f * 1.35f;
        // The link list is static and refreshed at most once a second for all bots. A link added
        // or removed since then is seen up to 1 s late, and destroyed entries are skipped by the
        // null check below.
        if (Time.time >= _jumpLinksRefreshAt)
        {
            _jumpLinks = FindObjectsByType<NavMeshLink>(FindObjectsSortMode.None);
            _jumpLinksRefreshAt = Time.time + 1f;
        }

        int agent = NavAgentTypeId();
        if (_navJumpAreaId == int.MinValue) _navJumpAreaId = NavMesh.GetAreaFromName("Jump");
        for (int i = 0; i < _jumpLinks.Length; i++)
        {
            NavMeshLink l = _jumpLinks[i];
            if (l == null || !l.isActiveAndEnabled || !l.activated || l.agentTypeID != agent || l.area != _navJumpAreaId)
                continue;

            // The world endpoint comes from the endpoint transform when set, otherwise from the
            // local point rotated and offset by the link's transform.
            Vector3 a = l.startTransform != null
                ? l.startTransform.position
                : l.transform.position + l.transform.rotation * l.startPoint;
            Vector3 b = l.endTransform != null
                ? l.endTransform.position
                : l.transform.position + l.transform.rotation * l.endPoint;

            if ((from - a).sqrMagnitude <= endpointMatchSq && (to - b).sqrMagnitude <= endpointMatchSq)
            {
                landing = b;
                return true;
            }

            // Reverse traversal is accepted only on bidirectional links; the landing is then the
            // link's start.
            if (l.bidirectional && (from - b).sqrMagnitude <= endpointMatchSq && (to - a).sqrMagnitude <= endpointMatchSq)
            {
                landing = a;
                return true;
            }
        }

        Vector3 dir = to - from;
        float horiz = dir.x * dir.x + dir.z * dir.z;
        // Designed-gap fallback for areas where maps lack a baked Jump link.
        if (horiz >= 0.25f && horiz <= 8f * 8f
                && dir.y >= -1.8f && dir.y <= 1.4f
                && NavMesh.Raycast(from, to, out NavMeshHit jumpHit, NavFilterAllAreas()))
        {
            // The break must lie close to the start and leave at least 0.45 m to the target. With
            // radius 0.5, gapMax is max(0.7, 0.8) = 0.8 m.
            float gapMax = Mathf.Max(0.7f, NavAgentRadius() * 1.6f);
            float distToCorner = (from - jumpHit.position).sqrMagnitude;
            float cornerToTarget = (jumpHit.position - to).sqrMagnitude;
            if (distToCorner <= gapMax * gapMax && cornerToTarget >= 0.45f * 0.45f)
            {
                landing = to;
                return true;
            }
        }

        return false;
    }

    /// <summary>Horizontal radius used for bot avoidance (humanoid-like footprint).</summary>
    static float NavAgentRadius()
    {
        NavMeshBuildSettings st = NavMesh.GetSettingsByID(NavAgentTypeId());
        // Falls back to 0.5 when the settings report a near-zero radius.
        return st.agentRadius > 0.01f ? st.agentRadius : 0.5f;
    }

    /// <summary>If the closest navmesh edge is within agent half-width, push the waypoint off (fixes stairs/ledge probe tips).</summary>
    static Vector3 SnapNavWithAgentClearance(Vector3 worldPos, float maxSampleDist)
    {
        NavMeshQueryFilter filter = NavFilterAllAreas();
        if (!NavMesh.SamplePosition(worldPos, out NavMeshHit hit, maxSampleDist, filter))
            return Vector3.zero;

        Vector3 p = hit.position;
        if (!NavMesh.FindClosestEdge(p, out NavMeshHit edge, filter))
            return p;

        // Clearance is 0.6 of the radius. With radius 0.5 and an edge 0.1 away, the push is 0.3 -
        // 0.1 + 0.08 = 0.28 m.
        float r = NavAgentRadius() * 0.6f;
        if (edge.distance >= r)
            return p;

        Vector3 away = edge.normal;
        away.y = 0f;
        // A near-vertical edge normal gives no horizontal direction, so the first sample is kept.
        if (away.sqrMagnitude < 0.01f)
            return p;

        away.Normalize();
        float push = r - edge.distance + 0.08f;
        // The pushed point is re-sampled within 2.5 radii; if that fails, the unpushed sample is
        // returned.
        if (NavMesh.SamplePosition(p + away * push, out NavMeshHit hit2, NavAgentRadius() * 2.5f, filter))
            return hit2.position;

        return p;
    }

    TallaFen.TS.Multiplayer.NetworkView _botPhotonView;

    bool IsServerControlledBot
    {
        get
        {
            // Ids at or below -9100000 mark server-controlled bots, which this client never
            // simulates.
            if (BotPlayerId <= -9100000) return true;
            if (_botPhotonView == null) _botPhotonView = GetComponent<TallaFen.TS.Multiplayer.NetworkView>();
            return _botPhotonView != null && _botPhotonView.ownerId <= -9100000;
        }
    }

    PlayerStats _stats;
    PlayerMovementController _movement;
    PlayerThirdPersonController _tpc;
    CharacterController _controller;
    PlayerWeaponManager _weaponManager;
    Animator _animator;
    float _repathTimer;
    float _patrolRetargetTimer;
    Transform _chaseTarget;
    float _nextChaseTargetSearchAt;
    Transform _allyFollowTarget;
    Vector3 _patrolPoint;
    Vector3? _returnObjective;
    bool _ready;
    bool _pushAheadMode;
    float _allyModeTimer;
    float _stuckTimer;
    Vector3 _lastStuckCheckPos;
    float _reloadRetreatUntil;
    float _strafeUntil;
    float _strafeDir;
    float _radarReportTimer;
    float _nextJumpAt;
    bool _engageHasLos;
    float _nextEnsureReadyAt;
    float _nextBotGrenadeLoadoutSyncAt;
    float _nextServerBotVisualCheckAt;
    bool _loadoutInitialized;
    float _combatStrafeUntil;
    int _consecutiveStuckCount;
    float _forceRepathAt;

    /// <summary>Combat <see cref="ClearRepathNow"/> cooldown; timed unstick waits between steps.</summary>
    const float ForceRepathCooldownSec = 0.22f;

    /// <summary>Beyond this distance to the Master Client, the bot's per-frame visual work
    /// (hitbox scale, layer reset, vertical sync, animator, spawn-protection tick) is skipped.
    /// Simulation (nav, vision, fire decisions, position replication) continues at full rate
    /// so distant players still see and engage the bot at identical distances.</summary>
    const float BotDistantSleepRange = 115f;
    const float BotDistantSleepRangeSq = BotDistantSleepRange * BotDistantSleepRange;

    /// <summary>Per-bot cadence for re-evaluating whether the visual is active. Staggered
    /// across the bot pool so the work is spread evenly instead of bunched on one frame.</summary>
    float _distantSleepCheckAt;

    /// <summary>When true, the bot's per-frame visual work is skipped for distance.</summary>
    bool _distantSleeping;

    float _spawnWarmupUntil;
    float _lastJumpAttemptAt;
    Vector3 _lastSeenEnemyPos;
    float _lastSeenEnemyAt;
    // Aggression currently only softens once the engage timer expires naturally, which
    // keeps bots pacing in place during fights. When a real sight was lost we extend the
    // engage window briefly so they actively close distance.
    float _aggroUntil;
    const float AggroMemorySec = 9f;
    /// <summary>Deathmatch: keep marching on last-known enemy spawn / search instead of waiting on camp.</summary>
    const float TdmAggroMemorySec = 15f;

    /// <summary>Cached last decided Bomb-mode intent. Reused for 2-3 frames between full recompute
    /// when the bot is on cached repath. This keeps the host's CPU constant under big bot counts.</summary>
    BotMoveIntent _lastBombMoveIntent;
    bool _hasLastBombMoveIntent;

    /// <summary>Deathmatch: last recomputed intent (updated on throttled passes only). Not part of <see cref="BotMoveIntent"/> on every frame.</summary>
    Vector3 _tdmCachedMoveGoal;
    float _tdmCachedStopDist;
    Transform _tdmCachedEngage;
    bool _tdmCachedWantFire;
    bool _tdmCachedEngageLos;
    Transform _tdmCachedAlly;
    bool _hasTdmCachedIntent;

    float _cachedMoveInputX;
    float _cachedMoveInputY;
    bool _cachedJumpRequested;
    Vector3 _cachedAimWorldPoint;
    bool _cachedCombatAim;
    Vector3 _reloadCoverGoal;
    bool _hasReloadCoverGoal;

    float _pendingBotGrenadeThrowAt;
    float _pendingBotGrenadeExpiresAt;
    float _pendingBotGrenadeHoldSeconds;
    Vector3 _pendingBotGrenadeAimPoint;

    static RadarManager _cachedRadarManager;
    static float _cachedRadarManagerAt = -1f;

    const float BotVisionHalfFovDeg = 105f;
    const float BotNearAutoSeeRange = 3.5f;
    Transform _reactionTarget;
    float _canFireAt;
    const float BotReactionMinSec = 0.07f;
    const float BotReactionMaxSec = 0.2f;
    bool _botWantsCrouch;
    bool _botWalkOnly;
    float _nextBotGrenadeDecisionAt;
    float _botCampUntil;
    float _flashBlindUntil;
    float _trafficOffsetNextAt;
    Vector3 _trafficOffsetSourceCorner;
    Vector3 _trafficOffsetResult;
    bool _trafficOffsetValid;
    Vector3 _remoteAnimLastPos;
    bool _remoteAnimBodyPrimed;
    Transform _cachedAimTarget;
    Collider[] _cachedAimColliders;
    float _cachedAimCollidersAt;
    const float BotHitChanceMin = 0.06f;
    const float BotHitChanceMax = 0.28f;

    public void Init(int botPlayerId, MultiplayerTeams.Team team)
    {
        BotPlayerId = botPlayerId;
        BotTeam = team;
    }

    public void SyncTeam(MultiplayerTeams.Team team)
    {
        BotTeam = team;
        if (_stats != null)
            _stats.PlayerTeam = team;
    }

    public static bool IsBotEntity(GameObject go)
    {
        if (go == null) return false;
        PlayerStats stats = go.GetComponent<PlayerStats>();
        if (stats != null && stats.IsClientBot) return true;
        if (go.GetComponent<ClientBotController>() != null) return true;
        TallaFen.TS.Multiplayer.NetworkView nv = go.GetComponent<TallaFen.TS.Multiplayer.NetworkView>();
        // Any negative owner id counts as a bot, not only server-controlled ones.
        return nv != null && nv.ownerId < 0;
    }

    void Awake()
    {
        TallaFen.TS.Multiplayer.NetworkView photonView = GetComponent<TallaFen.TS.Multiplayer.NetworkView>();
        // When Init has not run before Awake, the id is recovered from a negative network owner
        // id, and the team from the player registry.
        if (BotPlayerId == 0 && photonView != null && photonView.ownerId < 0)
        {
            BotPlayerId = photonView.ownerId;
            if (MultiplayerNetwork.allPlayers.TryGetValue(BotPlayerId, out MultiplayerPlayer mp))
                BotTeam = mp.GetTeam();
        }

        _stats = GetComponent<PlayerStats>();
        _movement = GetComponent<PlayerMovementController>();
        _tpc = _stats != null ? _stats.PlayerThirdPersonController : GetComponent<PlayerThirdPersonController>();
        _weaponManager = GetComponent<PlayerWeaponManager>() ?? (_stats != null ? _stats.PlayerWeaponManager : null);
        _controller = ResolveController();
        _patrolPoint = transform.position;

        ConfigureAsBot();
        // Registered in Awake and unregistered in OnDestroy, so the registry holds only live
        // controllers.
        BotNavSync.RegisterActiveBotController(this);
    }

    void OnDestroy()
    {
        BotNavSync.UnregisterActiveBotController(this);
    }

    void Start()
    {
        StartCoroutine(EnsureBotReadyAfterFrame());
    }

    static int _botReadyStagger;

    IEnumerator EnsureBotReadyAfterFrame()
    {
        // Increment returns the new count, so the first bot waiting waits 0 frames, the fifth
        // waits 4, and any bot from the ninth on waits the cap of 8. This spreads readiness work
        // across frames.
        int waitFrames = Mathf.Min(System.Threading.Interlocked.Increment(ref _botReadyStagger) - 1, 8);
        for (int i = 0; i < waitFrames; i++)
        {
            yield return null;
        }

        try
        {
            EnsureBotReady();
        }
        finally
        {
            // Decrement runs in finally so the shared count drops even if EnsureBotReady throws;
            // otherwise later spawns would wait longer and longer.
            System.Threading.Interlocked.Decrement(ref _botReadyStagger);
        }
    }

    CharacterController ResolveController()
    {
        // The controller referenced by stats wins, then the one on movement, then any on this
        // object.
        if (_stats?.PlayerCharacterController != null) return _stats.PlayerCharacterController;
        if (_movement != null && _movement.controller != null) return _movement.controller;
        return GetComponent<CharacterController>();
    }

    void EnsureBotReady()
    {
        _controller = ResolveController();
        // Local simulation runs only on the master client and only for bots it does not get from
        // the server.
        bool shouldRun = MultiplayerNetwork.isMasterClient && !IsServerControlledBot;

        if (_controller != null)
        {
            _controller.enabled = shouldRun;
            if (shouldRun)
            {
                ConfigureBotCharacterController();
                Physics.SyncTransforms();
            }
        }

        if (_stats != null)
        {
            // Team 0 is treated as unset and is refilled from the player registry when possible.
            if (BotTeam == 0
                && MultiplayerNetwork.allPlayers.TryGetValue(BotPlayerId, out MultiplayerPlayer mp) && mp != null)
                BotTeam = mp.GetTeam();

            _stats.IsClientBot = true;
            _stats.PlayerTeam = BotTeam;
            _stats.isAlive = true;
            // _ready is set only at the end, so protection starts on the first readiness pass
            // only, not on repeat calls.
            if (!_ready)
            {
                _stats.BeginSpawnProtection(3f);
            }
        }

        _tpc = _stats?.PlayerThirdPersonController ?? _tpc;
        _animator = _tpc != null ? _tpc.PlayerThirdPersonAnimator : null;

        if (_tpc != null)
        {
            _tpc.ShowPlayerModel(true);
            _tpc.SetPlayerModelColliders(true);
            if (IsServerControlledBot && _stats != null && _stats.IsSpawnProtected)
                _tpc.SetSpawnProtectionAlpha(0.72f);
            // Static flag: live player collisions are configured once for all bots, by whichever
            // bot gets ready first.
            if (!_liveCollisionsConfigured)
            {
                PlayerThirdPersonController.ConfigureLivePlayerCollisions();
                _liveCollisionsConfigured = true;
            }
            if (_animator != null)
            {
                _animator.enabled = true;
                // Root motion is off so the Animator never moves the transform; position comes
                // from the nav agent.
                _animator.applyRootMotion = false;
            }
        }

        if (_movement != null)
        {
            _movement.enabled = shouldRun;
            _movement.ResetMovementOnSpawn();
        }

        ConfigureBotNavMeshAgent(shouldRun);
        ApplyBotLayerToHierarchy();
        ConfigureBotCombatHitboxes();
        _tpc?.EnsureCombatHitboxesEnabled();

        if (IsServerControlledBot)
        {
            // Server-controlled bots get their loadout from the server, so local setup is marked
            // done and skipped.
            _loadoutInitialized = true;
        }
        else if (!_loadoutInitialized || _weaponManager == null || _weaponManager.PlayerInventory == null || _weaponManager.PlayerInventory.Count == 0)
        {
            SetupBotLoadout();
            // Counts as initialized only with a non-empty inventory, so a failed setup is retried
            // on the next call.
            _loadoutInitialized = _weaponManager != null && _weaponManager.PlayerInventory != null && _weaponManager.PlayerInventory.Count > 0;
        }

        if (!IsServerControlledBot)
            ApplyBotGrenadeLoadoutFromProps();

        ResetBrainOnSpawn();
        _ready = true;
        _remoteAnimLastPos = transform.position;
        _remoteAnimBodyPrimed = false;
        // -1 forces a new ground probe on the first frame after spawn.
        _remoteGroundProbeFrame = -1;
    }

    void ConfigureBotNavMeshAgent(bool shouldRun)
    {
        if (!_navAgentSettingsCaptured && _controller != null)
        {
            _navAgentRadius = Mathf.Max(0.1f, _controller.radius);
            // Height is at least the diameter, so radius 0.5 keeps height at 1 or more.
            _navAgentHeight = Mathf.Max(_navAgentRadius * 2f, _controller.height);
            // Offset from the controller's bottom to the transform pivot. For example, height 2
            // with center.y 1 gives 0 (pivot at the feet); center.y 0 gives 1.
            _navAgentBaseOffset = _controller.height * 0.5f - _controller.center.y;
            _navAgentSettingsCaptured = true;
        }

        _navAgent = GetComponent<NavMeshAgent>();
        if (_navAgent == null) _navAgent = gameObject.AddComponent<NavMeshAgent>();

        // The agent stays disabled while its type and shape are set, and is enabled only when the
        // bot runs locally.
        _navAgent.enabled = false;
        _navAgent.agentTypeID = NavAgentTypeId();
        _navAgent.areaMask = ~0;
        _navAgent.autoTraverseOffMeshLink = false;
        _navAgent.autoRepath = false;
        _navAgent.updatePosition = true;
        _navAgent.updateRotation = false;
        _navAgent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
        _navAgent.radius = _navAgentRadius;
        _navAgent.height = _navAgentHeight;
        _navAgent.baseOffset = _navAgentBaseOffset;
        _navAgent.speed = 4.75f;
        _navAgent.acceleration = 40f;
        _navAgent.angularSpeed = 0f; // We drive rotation manually for facing-aim
        _navAgent.stoppingDistance = 0.1f;
        _navAgent.autoBraking = false;

        // The CharacterController is destroyed once the agent exists. References to it are cleared
        // in movement and stats first so neither keeps using a destroyed component. Radius, height
        // and offset were already captured above and are reused on every later call.
        if (_controller != null)
        {
            _controller.enabled = false;
            if (_movement != null) _movement.controller = null;
            if (_stats != null) _stats.PlayerCharacterController = null;
            Destroy(_controller);
            _controller = null;
        }

        if (!shouldRun)
        {
            _navAgent.enabled = false;
            _navLinkTraversalStarted = false;
            return;
        }

        _navAgent.enabled = true;

        NavMeshQueryFilter filter = NavFilterAllAreas();
        // Spawn/warp must accept the same raised-jump/bridge areas as mid-match movement.
        if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit,
                NavSampleRadius(), filter)
            && _navAgent.Warp(hit.position))
        {
            int jumpArea = NavMesh.GetAreaFromName("Jump");
            if (jumpArea >= 0)
            {
                // These costs must match NavFilterAllAreas so agent paths and probe queries rank
                // routes the same way. The Jump area costs 1.01 against 1.25 elsewhere, about 0.81
                // times the cost per unit length.
                for (int i = 0; i < 32; i++)
                    _navAgent.SetAreaCost(i, i == jumpArea ? 1.01f : 1.25f);
            }
            // Re-anchor nextPosition to the warped spot so the next Update's first
            // SetDestination call doesn't see a leftover position from the previous
            // life and produce a junk path.
            _navAgent.nextPosition = hit.position;
            _navAgent.isStopped = true;
            _navAgentWarningShown = false;
            return;
        }

        // No navmesh under (or its block is still loading) — leave the agent disabled
        // until EnsureBotReady runs again. Don't spam console: warn once per spawn.
        _navAgent.enabled = false;
        if (!_navAgentWarningShown)
        {
            Debug.LogWarning(
                $"[BotNav] Could not place NavMeshAgent for bot {BotPlayerId} at {transform.position}. " +
                $"Check that a NavMesh Surface for this agent type is loaded under the bot.",
                this);
            _navAgentWarningShown = true;
        }
    }

    /// <summary>Runs after Update and the Animator have applied position/pose for this frame.</summary>
    void LateUpdate()
    {
        // For bots this host simulates, LateUpdate only draws debug; Animator sync below is for
        // bots simulated elsewhere.
        if (MultiplayerNetwork.isMasterClient && !IsServerControlledBot)
        {
            if (NavMovementDebugDraw)
                DrawBotMovementDebug();
            return;
        }

        if (!_ready || _stats == null || !_stats.isAlive) return;
        if (!ShouldUpdateRemoteBotAnimator()) return;

        SyncRemoteBotLocomotionAnimator();
    }

    static Transform GetCachedLocalViewTransform()
    {
        int frame = Time.frameCount;
        // The camera is cached per frame and re-resolved if the cached transform has been
        // destroyed.
        if (_cachedLocalViewFrame == frame && _cachedLocalViewTransform != null)
            return _cachedLocalViewTransform;

        _cachedLocalViewFrame = frame;
        _cachedLocalViewTransform = null;
        Camera cam = Camera.main;
        if (cam != null)
        {
            _cachedLocalViewTransform = cam.transform;
            return _cachedLocalViewTransform;
        }

        if (MultiplayerNetwork.player != null)
        {
            Transform tr = ResolvePlayerTransform(MultiplayerNetwork.player);
            if (tr != null) _cachedLocalViewTransform = tr;
        }

        return _cachedLocalViewTransform;
    }

    bool ShouldUpdateRemoteBotAnimator()
    {
        Transform view = GetCachedLocalViewTransform();
        // Without a camera or local player, every remote bot animates.
        if (view == null) return true;

        Vector3 d = transform.position - view.position;
        float distSq = d.x * d.x + d.z * d.z;
        // Distances are horizontal and squared: 95 m becomes 9025, so no square root is taken per
        // bot per frame.
        const float MaxSq = RemoteBotAnimMaxDist * RemoteBotAnimMaxDist;
        if (distSq > MaxSq) return false;

        const float StaggerSq = RemoteBotAnimStaggerDist * RemoteBotAnimStaggerDist;
        // Beyond the stagger distance, only bots whose id parity differs from the frame parity
        // update. Bots with odd and even ids alternate frames, each updating every second frame.
        // The & 1 also gives 0 or 1 for negative ids.
        if (distSq > StaggerSq && ((BotPlayerId ^ Time.frameCount) & 1) != 0)
            return false;

        return true;
    }

    void DrawBotMovementDebug()
    {
        if (!NavMovementDebugDraw || !Application.isPlaying) return;
        Vector3 p = transform.position + Vector3.up * 0.2f;
        if (_dbgMoveDir.sqrMagnitude > 0.01f)
            DrawDebugArrow(p, p + _dbgMoveDir.normalized * 3.8f, Color.red);

        if (_dbgSteerPoint.sqrMagnitude > 0.01f)
        {
            Vector3 g = _dbgSteerPoint + Vector3.up * 0.2f;
            DrawDebugArrow(p, g, new Color(1f, 0.15f, 0.15f));
            Debug.DrawRay(g, Vector3.up * 0.7f, Color.red, 0f);
        }

        if (_navPath?.corners != null && _navPath.corners.Length > 1)
        {
            for (int i = 0; i < _navPath.corners.Length - 1; i++)
            {
                Vector3 a = _navPath.corners[i] + Vector3.up * 0.12f;
                Vector3 b = _navPath.corners[i + 1] + Vector3.up * 0.12f;
                DrawDebugArrow(a, b, Color.yellow);
            }
            if (_navCornerIndex < _navPath.corners.Length)
                Debug.DrawRay(_navPath.corners[_navCornerIndex] + Vector3.up * 0.35f, Vector3.up * 0.9f, Color.cyan);
        }
    }

    static void DrawDebugArrow(Vector3 from, Vector3 to, Color color)
    {
        Debug.DrawLine(from, to, color);
        Vector3 dir = to - from;
        dir.y = 0f;
        // Near-vertical or zero-length segments get no arrowhead, since the head is built in the
        // horizontal plane.
        if (dir.sqrMagnitude < 0.01f) return;
        dir.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, dir);
        // The head lines sit 0.32 m back from the tip and 0.16 m to each side.
        Vector3 back = to - dir * 0.32f;
        Debug.DrawLine(to, back + right * 0.16f, color);
        Debug.DrawLine(to, back - right * 0.16f, color);
    }

    void OnDrawGizmosSelected()
    {
        if (!Application.isPlaying || !NavMovementDebugDraw) return;
        Gizmos.color = Color.red;
        if (_dbgMoveDir.sqrMagnitude > 0.01f)
            Gizmos.DrawRay(transform.position + Vector3.up * 0.2f, _dbgMoveDir.normalized * 3.8f);
        if (_dbgSteerPoint.sqrMagnitude > 0.01f)
            Gizmos.DrawLine(transform.position + Vector3.up * 0.2f, _dbgSteerPoint + Vector3.up * 0.2f);
        if (_navPath?.corners != null)
        {
            Gizmos.color = Color.yellow;
            for (int i = 0; i < _navPath.corners.Length - 1; i++)
                Gizmos.DrawLine(_navPath.corners[i], _navPath.corners[i + 1]);
        }
    }
}
