/*
 * Defines the per-step movement request a bot acts on, plus static fields shared by every bot
 * instance: nav-mesh ids and jump links, a debug draw flag, frame stamps for caches, a
 * line-of-sight mask, player transform lookups with retry times, per-team reload-cover anchors and
 * a reusable weapon pick list.
 */
using UnityEngine;
using Unity.AI.Navigation;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using ExitGames.Client.Photon;

public partial class ClientBotController : MonoBehaviour
{
    /// <summary>
    /// One movement request, built through the three factories below so every flag is set together.
    /// </summary>
    public struct BotMoveIntent
    {
        public Vector3 moveGoal;
        public float stopDist;
        public Transform engageTarget;
        public bool wantFire;
        public bool haltMovement;

        public static BotMoveIntent Walk(Vector3 goal, float stop) =>
            new BotMoveIntent { moveGoal = goal, stopDist = stop, engageTarget = null, wantFire = false, haltMovement = false };

        /// <summary>
        /// A null target still yields wantFire true, with the goal falling back to Vector3.zero.
        /// </summary>
        public static BotMoveIntent Combat(Transform target) =>
            new BotMoveIntent { moveGoal = target != null ? target.position : Vector3.zero, stopDist = 1.1f, engageTarget = target, wantFire = true, haltMovement = false };

        /// <summary>
        /// moveGoal and engageTarget keep their defaults, so only haltMovement matters here.
        /// </summary>
        public static BotMoveIntent Hold() =>
            new BotMoveIntent { haltMovement = true, stopDist = 0.5f, wantFire = false };
    }

    /// <summary>
    /// Starts at int.MinValue, a value apart from any id that could be stored here.
    /// </summary>
    static int _navAgentTypeId = int.MinValue;
    static int _navJumpAreaId = int.MinValue;
    static NavMeshLink[] _jumpLinks = System.Array.Empty<NavMeshLink>();

    public static bool NavMovementDebugDraw = false;
    /// <summary>
    /// Unity frame counts are never negative, so -1 cannot match a real frame.
    /// </summary>
    static int _cachedLocalViewFrame = -1;

    static int _sessionModeCacheFrame = -1;

    static int _losMask = -1;

    static readonly Dictionary<int, Transform> _playerTransformCache = new Dictionary<int, Transform>();
    /// <summary>
    /// Keyed by the same int as the transform cache.
    /// </summary>
    static readonly Dictionary<int, float> _playerTransformRetryAt = new Dictionary<int, float>();

    // Cover anchors per team while an ally reloads.
    static readonly Dictionary<TallaFen.TS.Multiplayer.MultiplayerTeams.Team, Transform> _reloadCoverTargets = new Dictionary<TallaFen.TS.Multiplayer.MultiplayerTeams.Team, Transform>();
    static readonly Dictionary<TallaFen.TS.Multiplayer.MultiplayerTeams.Team, float> _reloadCoverTargetUntil = new Dictionary<TallaFen.TS.Multiplayer.MultiplayerTeams.Team, float>();
    /// <summary>
    /// Preallocated for 32 entries and static, so one list is shared by all bots.
    /// </summary>
    static readonly List<int> _weaponPickPool = new List<int>(32);
}
