/*
 * Drives a HUD radar made of two views: a minimap that follows and turns with the local or
 * spectated player, and an optional full-screen map. Both show pooled markers for teammates,
 * enemies, dead players and last-known enemy positions, plus the bomb, bomb sites, zone overlays,
 * teammate vision cones and team pings. Update samples the viewer's position every frame, then
 * re-pivots and rotates the minimap. On a throttled interval it expires ally sightings, checks
 * bomb spotting and redraws every marker through UpdateRadarView, while LateUpdate re-applies
 * rotations on the full map. All placement goes through the RadarProjection built by calibration,
 * using MapWorldToMapUI for the minimap and MapWorldToFullRadar for the big map, so nothing is
 * drawn until calibration succeeds. Sightings of enemies and of the bomb are shared with teammates
 * by RPCs sent through the GameManager's NetworkView. Team pings are rate-limited per sender and
 * drawn both as map icons and as meshes in the world.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;

namespace TallaFen.TS.UI
{
    public class RadarManager : MonoBehaviour
    {
        #region Team Colors and Visual Settings
        /// <summary>
        /// Marker for the local player, and the last fallback for ally, enemy and dead markers when
        /// their own sprite is unset.
        /// </summary>
        public Sprite PlayerMarkerSprite; 
        public Sprite EnemyMarkerSprite; 
        public Sprite AllyMarkerSprite;
        /// <summary>
        /// DrawMarker uses this sprite for any marker that lies beyond the minimap circle, not only
        /// allies. That includes enemies the viewer sees and enemies with a fresh ally sighting.
        /// When it is null, those markers keep their normal sprite and sit pinned on the circle's
        /// rim.
        /// </summary>
        [Tooltip("Стрелка тиммейта, когда он находится за пределами видимой области миникарты.")]
        public Sprite AllyDirectionMarkerSprite;
        /// <summary>
        /// Dead markers try this sprite first, then AllyMarkerSprite, PlayerMarkerSprite and
        /// EnemyMarkerSprite in that order.
        /// </summary>
        public Sprite DeadPlayerMarkerSprite;
        /// <summary>
        /// Sprite for an enemy's frozen last-known position; EnemyMarkerSprite is used when this is
        /// unset.
        /// </summary>
        public Sprite LostEnemyMarkerSprite;
        /// <summary>
        /// Also used for the loose or planted bomb. DrawWorldBombMarker removes the bomb marker
        /// entirely when this sprite is null.
        /// </summary>
        [Tooltip("Иконка игрока-носителя C4 на радаре (поверх обычной логики команды/врага).")]
        public Sprite BombCarrierMarkerSprite;
        /// <summary>
        /// A bomb zone whose site sprite is null still gets its tinted overlay rectangle but no
        /// site icon.
        /// </summary>
        public Sprite BombSiteAMarkerSprite;
        public Sprite BombSiteBMarkerSprite;
        /// <summary>
        /// When null, PlayTeamPingSound falls back to the PlayerStatusManager UI click clip and
        /// logs a warning if that is missing too.
        /// </summary>
        [SerializeField] private AudioClip teamPingSound;
        
        /// <summary>
        /// AddTeamPing clamps this to 4–5 seconds, so an inspector value of 10 gives a 5-second
        /// ping and 2 gives a 4-second ping.
        /// </summary>
        [SerializeField] private float teamPingLifetime = 4.5f;
        /// <summary>
        /// Minimum seconds between two accepted pings from the same sender ID, floored at 0.1; it
        /// applies to local and received pings alike.
        /// </summary>
        [SerializeField] private float teamPingCooldown = 0.8f;
        /// <summary>
        /// The full-map button opens the map once it has been held this long; a shorter tap places
        /// a ping in front instead. Values below 0.05 are raised to 0.05.
        /// </summary>
        [SerializeField] private float fullMapHoldThreshold = 0.25f;
        /// <summary>
        /// Maximum ray length for the camera-centre ping in TryGetPingCameraHit.
        /// </summary>
        [SerializeField] private float teamPingRaycastDistance = 250f;
        /// <summary>
        /// GetPingRaycastMask further clears every layer whose name matches the ping ignore labels
        /// before any ping ray is cast.
        /// </summary>
        [SerializeField] private LayerMask teamPingRaycastMask = ~0;
        /// <summary>
        /// World ping geometry sizes in metres, each raised to a small minimum when the shared
        /// meshes are first built. Because the meshes are cached after the first ping, later
        /// changes to these values do not reshape pings.
        /// </summary>
        [SerializeField] private float teamPingWorldRadius = 0.11f;
        [SerializeField] private float teamPingWorldLineWidth = 0.012f;
        [SerializeField] private float teamPingWorldHeight = 0.31f;
        [SerializeField] private float teamPingWorldTriangleWidth = 0.124f;
        [SerializeField] private float teamPingWorldTriangleHeight = 0.096f;
        /// <summary>
        /// Distance the ping's root is lifted off the hit surface along its normal; the shadow
        /// child is offset back down by almost the same amount.
        /// </summary>
        [SerializeField] private float teamPingSurfaceOffset = 0.01f;
        [SerializeField] private float teamPingSoundVolume = 0.75f;
        /// <summary>
        /// Live pings, oldest first; AddTeamPing drops from the front once 64 are held.
        /// </summary>
        private readonly List<TeamPingMarker> _teamPingMarkers = new List<TeamPingMarker>();
        /// <summary>
        /// Last accepted ping time per sender ID, in unscaled seconds, read by TryAcceptTeamPing.
        /// </summary>
        private readonly Dictionary<int, float> _lastTeamPingAt = new Dictionary<int, float>();
        /// <summary>
        /// Materials and meshes shared by every ping and tinted per ping through property blocks;
        /// OnDestroy destroys them.
        /// </summary>
        private Material _teamPingMaterial;
        private Material _teamPingShadowMaterial;
        private Mesh _teamPingWorldMesh;
        private Mesh _teamPingTriangleMesh;
        private Mesh _teamPingShadowMesh;
        private Sprite _teamPingSprite;
        private Texture2D _teamPingTexture;
        /// <summary>
        /// Keeps the missing-shadow-shader error to a single log per instance.
        /// </summary>
        private bool _teamPingShadowShaderErrorLogged;
        /// <summary>
        /// Once set, the blue team sees the bomb marker without its own line of sight until
        /// ClearWorldBombRadarReveal or ClearRadar resets it.
        /// </summary>
        private bool _allyBombRevealed;
        /// <summary>
        /// Time.time before which another bomb-spotted RPC is not sent.
        /// </summary>
        private float _allyBombSpotRpcTimer;

        /// <summary>
        /// The team colours are chosen by `team == red ? RedTeamColor : BlueTeamColor` throughout,
        /// so BlueTeamColor also covers spectators and any other team value.
        /// </summary>
        [SerializeField] private Color RedTeamColor = new Color(1f, 0.6745f, 0.3529f, 1f); // #ffac5a
        [SerializeField] private Color BlueTeamColor = new Color(0.5725f, 0.7216f, 1f, 1f); // #92b8ff
        /// <summary>
        /// Used for living and dead enemies, for the planted bomb, and for the loose bomb as seen
        /// by any team other than red.
        /// </summary>
        [SerializeField] private Color EnemyColor = Color.red;
        /// <summary>
        /// Bot teammates get their team colour blended 45% toward this colour.
        /// </summary>
        [SerializeField] private Color BotAllyMarkerColor = new Color(0.75f, 1f, 0.82f, 1f);

        // UI References
        public RawImage RadarImage;          // Main minimap
        /// <summary>
        /// Set only through BindFullMapImage; while it is null, SetFullMapMode refuses to open the
        /// full map.
        /// </summary>
        private RawImage fullMapRawImage;      // Big overlay minimap
        public Image ThisBallonImage;        // Player marker (small image)
        /// <summary>
        /// Lifetime of a lost-enemy marker in seconds (at least 0.1), counted from the moment the
        /// enemy entered lost mode.
        /// </summary>
        public float BallonTimeout = 3f; // How long an enemy marker stays after a report.
        /// <summary>
        /// Alpha of a lost marker falls linearly from 1 to 0 over this time. With both values at 3,
        /// a marker 1.5 s old is drawn at alpha 0.5 and is removed after 3 s.
        /// </summary>
        public float LostEnemyFadeOutTime = 3f;
        /// <summary>
        /// A dead marker fades over this many seconds; it is then removed and its ID is kept in
        /// _expiredDeadMarkerIds so it is not drawn again.
        /// </summary>
        public float DeadPlayerFadeOutTime = 2f;
        /// <summary>
        /// Accumulated hidden time needed before a previously seen enemy switches to lost mode. The
        /// default of 0 switches on the first refresh in which the enemy is hidden.
        /// </summary>
        [SerializeField] private float lostEnemyEnterDelay;

        /// <summary>
        /// Heights above a target's radar position that are tested in order; the first height that
        /// is on screen and unobstructed makes the enemy visible.
        /// </summary>
        private static readonly float[] RadarTargetHeightOffsets = { 0.65f, 1.05f, 1.4f, 1.75f };

        /// <summary>
        /// ConfigureRadarOcclusionMask clears the weapon layer from this mask in Start, before any
        /// line-of-sight ray runs.
        /// </summary>
        [Tooltip("Слои стен/геометрии для проверки LOS. WeaponLayer и FP-руки исключаются в коде.")]
        [SerializeField] private LayerMask _radarOcclusionMask = ~0;
        /// <summary>
        /// Seconds a received ally sighting keeps an enemy on the radar; UpdateAllySeenEnemies
        /// counts up from 0 and drops the entry once it is exceeded.
        /// </summary>
        [SerializeField] private float allySpottedRadarSeconds = 0.65f;
        /// <summary>
        /// Throttle for spotted RPCs, applied per (spotter, enemy) pair and to the single
        /// bomb-spotted RPC.
        /// </summary>
        [SerializeField] private float allySpotRpcInterval = 0.25f;
        /// <summary>
        /// Slack allowed outside the 0–1 viewport range; 0.04 accepts x and y from −0.04 to 1.04.
        /// </summary>
        [SerializeField] private float radarViewportMargin = 0.04f;

        // Smoothing speed for remote player markers.
        [SerializeField] private float remoteMarkerSmoothSpeed = 28f;

        /// <summary>
        /// Fixed buffer for RaycastNonAlloc; when all 64 slots fill, HasRadarLineOfSight repeats
        /// the cast with RaycastAll.
        /// </summary>
        private readonly RaycastHit[] radarOcclusionHits = new RaycastHit[64];

        /// <summary>
        /// Overwritten by calibration; the full-map code uses it as the world side only when
        /// projection.WorldCover is not positive.
        /// </summary>
        public float MapGlobalSize = 120f; // Real map size
        public Vector3 MapCenterPosition = Vector3.zero;
        /// <summary>
        /// Simple calibration uses this root in preference to GetCurrentMapRoot; GetCurrentMapRoot
        /// itself only reaches it when the current map has no prefab.
        /// </summary>
        public GameObject MapRootOverride;

        // UI squares are calibrated against the real camera capture coverage in CameraCapture:
        // orthographicSize = GetObjectSize() * 0.55 = max(map side) * 0.55.
        // That means the visible camera window is max(map side) * 1.10 square, and the sprite
        // must cover that square. Lowering this increases projection.WorldCover and drifts markers.
        public float MinimapZoomMultiplier = 1.035f;
        /// <summary>
        /// Values of 1 or less fall back to 520 in ApplyMinimapUiSize.
        /// </summary>
        [Tooltip("Квадратный UI-размер спрайта миникарты. Исходник 569×569 применяется как 520×520.")]
        public float MinimapUiSquareSize = 520f;
        /// <summary>
        /// CacheMinimapSpriteSourceSide overwrites this with the larger side of the loaded sprite's
        /// rect.
        /// </summary>
        [Tooltip("Пиксельный размер исходного квадратного спрайта миникарты (rect).")]
        public float MinimapSpriteSourceSide = 569f;
        private float _minimapSpriteSourceSide = 569f;
        /// <summary>
        /// BuildProjection replaces values of 0.5 or less with 1.10. A map whose bounds measure 100
        /// × 80 m therefore covers 110 m of world across the sprite.
        /// </summary>
        [Tooltip("Покрытие мира спрайтом. Capture-камера: orthographicSize = maxSide*0.55 → 1.1. Без этого маркер уезжает за стены.")]
        public float MinimapCaptureCoverMultiplier = 1.1f;
        /// <summary>
        /// Resolved through ResolveLocalBallonSide, which uses 28 for values of 8 or less and
        /// halves values above 40.
        /// </summary>
        [Tooltip("Размер значка игрока в UI.")]
        public float LocalBallonUiSize = 18f;
        /// <summary>
        /// Radius in metres of each teammate's vision cone on the full map; it is doubled into a
        /// diameter and scaled by the projection.
        /// </summary>
        [SerializeField] private float fullMapVisionConeRange = 25f;
        /// <summary>
        /// Full opening angle of the cone sprite, clamped to 1–179 degrees; it is read only when
        /// the sprite is first built.
        /// </summary>
        [SerializeField] private float fullMapVisionConeAngle = 75f;
        /// <summary>
        /// Alpha applied to the team colour of each cone.
        /// </summary>
        [SerializeField] private float fullMapVisionConeAlpha = 0.14f;
        // Data
        private Vector3 localPlayerPosition = Vector3.zero;
        /// <summary>
        /// When true and a movement controller is bound, position and yaw come from its radar
        /// helpers instead of the raw transform.
        /// </summary>
        public bool syncFromMovementController = true;
        /// <summary>
        /// Fraction of one frame's travel added ahead of the sampled position, used only when
        /// predictMarkerByVelocity is on.
        /// </summary>
        public float velocityPredictionFactor = 0.15f;
        /// <summary>
        /// Update raises this to at least 0.016 s and measures it in unscaled time; the default of
        /// 0.033 gives about 30 heavy refreshes per second.
        /// </summary>
        [Tooltip("Интервал тяжёлого обновления радара: LOS, маркеры и UI. Позиция локального игрока обновляется каждый кадр.")]
        public float radarUpdateInterval = 0.033f;
        /// <summary>
        /// Lets Start, OnEnable and Update run calibration automatically; when false, calibration
        /// happens only through an explicit ApplySimpleMapMeshCalibration call.
        /// </summary>
        public bool AutoComputeMapBounds = true;
        /// <summary>
        /// These two settings reach RadarMapCalibration.Build only when UseSimpleMapMeshCalibration
        /// is false.
        /// </summary>
        public bool AutoDeriveMapSizeFromSpawns = true;
        public float SpawnBoundsPaddingMultiplier = 1.15f;
        public bool CenterOnPlayer = true;
        /// <summary>
        /// Pixel limits for remote markers. ApplySquareMarkerSize first caps at
        /// max(MaxMarkerSizePx, 48), then ApplyMarkerSize clamps again to [Min, Max], so
        /// MaxMarkerSizePx is the effective cap.
        /// </summary>
        public float MinMarkerSizePx = 10f;
        public float MaxMarkerSizePx = 16f;
        /// <summary>
        /// When true, RebuildCalibration measures the map root's meshes and ignores spawn-based
        /// sizing.
        /// </summary>
        public bool UseSimpleMapMeshCalibration = true;
        public float SimpleMapPadding = 1.08f;

        // Networking
        private NetworkView photonView;

        // CANVAS & UI
        private Canvas radarCanvas;
        /// <summary>
        /// Nested canvas on the full-map image, with override sorting so it draws above the rest of
        /// the HUD.
        /// </summary>
        private Canvas _fullMapCanvas;
        /// <summary>
        /// Click binding on the full-map image. The owns flag records whether this component added
        /// the EventTrigger, which OnDestroy uses to decide whether to remove it.
        /// </summary>
        private EventTrigger _fullMapEventTrigger;
        private EventTrigger.Entry _fullMapClickEntry;
        private RawImage _boundFullMapInputImage;
        private bool _ownsFullMapEventTrigger;
        /// <summary>
        /// Press tracking for UpdateFullMapButtonInput, in unscaled time.
        /// </summary>
        private bool _fullMapButtonWasPressed;
        private bool _fullMapOpenedFromButtonHold;
        private float _fullMapButtonPressedAt;
        /// <summary>
        /// Layer indices set in ConfigureRadarOcclusionMask; a missing named layer stays −1 and
        /// never matches a collider's layer.
        /// </summary>
        private int _weaponLayer = -1;
        private int _playerLayer = -1;
        private int _playerHitboxLayer = -1;

        // Player tracking
        private Dictionary<MultiplayerPlayer, HashSet<MultiplayerPlayer>> _spottedEnemies = new Dictionary<MultiplayerPlayer, HashSet<MultiplayerPlayer>>();
        private Dictionary<MultiplayerPlayer, PlayerRadarMetadata> _diedPlayers = new Dictionary<MultiplayerPlayer, PlayerRadarMetadata>();
        private Dictionary<MultiplayerPlayer, PlayerRadarMetadata> _lastEnemyPositions = new Dictionary<MultiplayerPlayer, PlayerRadarMetadata>();
        /// <summary>
        /// Enemy ID to seconds since the last received ally sighting; each new sighting resets the
        /// value to 0.
        /// </summary>
        private Dictionary<int, float> allySeenEnemyTimer = new Dictionary<int, float>();
        /// <summary>
        /// World position reported with the latest ally sighting, removed together with the timer
        /// entry.
        /// </summary>
        private readonly Dictionary<int, Vector3> _lastAllySpottedPositions = new Dictionary<int, Vector3>();
        /// <summary>
        /// Frozen last-known positions keyed by player ID; the pool marker itself may use
        /// LostEnemyMarkerId(id).
        /// </summary>
        private Dictionary<int, PlayerRadarMetadata> _lostEnemyMarkers = new Dictionary<int, PlayerRadarMetadata>();
        /// <summary>
        /// Time.time at which each player's dead marker began fading.
        /// </summary>
        private Dictionary<int, float> _deadPlayersTimer = new Dictionary<int, float>();
        /// <summary>
        /// Players whose dead marker has finished fading. An ID leaves this set when the player is
        /// seen alive again or leaves the room, so the marker does not come back while the player
        /// stays dead.
        /// </summary>
        private readonly HashSet<int> _expiredDeadMarkerIds = new HashSet<int>();
        /// <summary>
        /// The key packs the spotter ID into the high 32 bits and the enemy ID into the low 32
        /// bits: spotter 3 and enemy 7 give 3 × 2^32 + 7 = 12884901895.
        /// </summary>
        private readonly Dictionary<long, float> _lastAllySpotSent = new Dictionary<long, float>();
        /// <summary>
        /// Smoothed radar position per player ID, advanced by GetSmoothedRadarWorldPos.
        /// </summary>
        private readonly Dictionary<int, Vector3> _smoothedRadarWorldPos = new Dictionary<int, Vector3>();
        /// <summary>
        /// Per-enemy visibility state, which keeps the enter/exit state of lost mode across
        /// refreshes.
        /// </summary>
        private readonly Dictionary<int, EnemyRadarVisState> _enemyVisStates = new Dictionary<int, EnemyRadarVisState>();
        /// <summary>
        /// Cone image and the player object it follows, keyed by player ID, so LateUpdate can
        /// re-place cones every frame.
        /// </summary>
        private readonly Dictionary<int, Image> _teamVisionConeImages = new Dictionary<int, Image>();
        private readonly Dictionary<int, GameObject> _teamVisionConePlayerObjects = new Dictionary<int, GameObject>();
        /// <summary>
        /// Scratch collections are reused to avoid per-refresh allocations and to collect keys
        /// before removing them from the dictionaries being scanned.
        /// </summary>
        private readonly List<int> _teamVisionConeIdsScratch = new List<int>();
        private readonly HashSet<int> _teamVisionConeIdsInUse = new HashSet<int>();
        private readonly List<int> _expiredLostEnemyMarkersScratch = new List<int>();
        private readonly List<int> _allySeenEnemyIdsScratch = new List<int>();
        private readonly List<int> _expiredAllySeenEnemyIdsScratch = new List<int>();
        private readonly List<RadarPlayerEntry> _teammatePlayersScratch = new List<RadarPlayerEntry>();
        private readonly List<RadarPlayerEntry> _enemyPlayersScratch = new List<RadarPlayerEntry>();
        /// <summary>
        /// Zone overlays keyed by the source component's instance ID.
        /// </summary>
        private readonly Dictionary<int, RadarZoneOverlay> _zoneOverlays = new Dictionary<int, RadarZoneOverlay>();
        private readonly List<int> _staleZoneOverlayIds = new List<int>();
        /// <summary>
        /// Static scratch sets shared by every RadarManager instance and filled afresh at the start
        /// of each use.
        /// </summary>
        private static readonly HashSet<int> _radarAliveIdsScratch = new HashSet<int>();
        private static readonly List<int> _radarIdListScratch = new List<int>();

        // Local player
        private GameObject cachedLocalPlayerObject;
        private float localPlayerYaw = 0f;
        private bool hasLocalPlayer = false;
        private bool isLocalPlayerDead = false;
        /// <summary>
        /// While set and active in the hierarchy, this transform replaces the local player as the
        /// radar's centre and heading.
        /// </summary>
        private Transform _spectatorFollowTarget;
        /// <summary>
        /// Player whose team decides ally and enemy while spectating; when it is null, the local
        /// roster player is used.
        /// </summary>
        private MultiplayerPlayer _spectatorPerspectivePlayer;
        private PlayerMovementController _localMovement;
        /// <summary>
        /// Update tries calibration at most this many times, once per frame; WakeAfterHudShown
        /// resets the counter.
        /// </summary>
        private int _calibrationRetryCount = 0;
        private const int MaxCalibrationRetries = 8;
        /// <summary>
        /// Layer used when neither "WeaponLayer" nor "Weapon" exists.
        /// </summary>
        private const int DefaultWeaponLayer = 8;
        /// <summary>
        /// Unscaled time of the next full NetworkView scan for the local player.
        /// </summary>
        private float _nextPhotonViewScanAt;
        private float _nextRadarUpdateAt;
        /// <summary>
        /// Damped minimap rotation. The flag makes the first sample snap to the target angle, and
        /// OnPlayerRespawned clears it.
        /// </summary>
        private float _smoothedRadarRotationZ;
        private bool _hasSmoothedRadarRotation;
        private NetworkView _cachedLocalPlayerPhotonView;
        /// <summary>
        /// Seconds between full scene scans while no local player is bound.
        /// </summary>
        private const float PhotonViewRescanInterval = 1.25f;
        /// <summary>
        /// Bomb-site icon sizes. The mini size also serves as the inset that keeps full-map
        /// positions away from the panel edge.
        /// </summary>
        private const float MiniBombSiteMarkerSize = 18f;
        private const float FullBombSiteMarkerSize = 28f;
        /// <summary>
        /// Pool ID for the bomb icon; it lies above the 100000 lost-marker base, so the stale-ID
        /// sweep in UpdateRadarView skips it.
        /// </summary>
        private const int BombWorldMarkerId = 200001;
        /// <summary>
        /// Zone overlay sources are re-scanned every second, or immediately when bomb or TDM mode
        /// changes.
        /// </summary>
        private float _nextZoneOverlayRefreshAt;
        private bool _lastZoneOverlayBombMode;
        private bool _lastZoneOverlayTdmMode;
        private bool _hasZoneOverlayMode;
        /// <summary>
        /// Static per-player time before which the expensive scene search in
        /// ResolveRadarPlayerObject is skipped.
        /// </summary>
        private static readonly Dictionary<int, float> _resolveRetryAt = new Dictionary<int, float>();

        // Timing
        private float initializationTime;
        /// <summary>
        /// Minimap texture is re-synced every 0.5 s of unscaled time, so a map change is picked up
        /// without an explicit call.
        /// </summary>
        private float _nextMapTextureSyncAt;
        private float delayBeforeFirstUpdate = 1f;

        // Map bounds (world space)
        private Bounds mapWorldBounds;
        private bool mapBoundsComputed = false;
        /// <summary>
        /// Single projection shared by both views; MapWorldToMapUI refreshes its UI size before
        /// each use.
        /// </summary>
        private RadarProjection projection;
        public bool UseWorldOriginForRadar = false;

        [Tooltip("Смещение маркера по velocity (обычно выключено — иначе бег на радаре быстрее реальности)")]
        public bool predictMarkerByVelocity = false;

        // Transform for local player arrow (the RadarImage themselves aren't rotated!)
        private RectTransform _miniMapTransform;
        private RectTransform _fullMapTransform;
        /// <summary>
        /// Generated lazily from fullMapVisionConeAngle; ClearRadar destroys both so the next
        /// full-map refresh rebuilds them.
        /// </summary>
        private Sprite _teamVisionConeSprite;
        private Texture2D _teamVisionConeTexture;

        // Full map mode state
        private bool isFullMapMode = false;
        /// <summary>
        /// Records whether the minimap was active when the full map opened, so closing it restores
        /// the minimap only in that case.
        /// </summary>
        private bool _miniMapWasActiveBeforeFullMap;

        // Visual calculations
        private float _radarRadius;
        private float _mapSize;
        private float _uiMapWidth;
        private float _uiMapHeight;
        private float _fullMapSize;
        private Vector2 _localPlayerMapUIPos;
        private float _baseMiniMapSize; // Calibration: mini map size
        /// <summary>
        /// Cached marker sizes, refreshed by ApplyLocalBallonToMapFit and EnsureMarkerBaseSizes.
        /// </summary>
        private Vector2 _baseLocalBallonSize = Vector2.zero;
        private Vector2 _designLocalBallonSize;
        private Vector2 _baseRemoteMarkerSize = Vector2.zero;
        private bool _capturedDesignBallonSize;

        // Persistent UI marker pool
        private RadarMarkerPool _markerPool;

        /// <summary>
        /// Copies the current map's minimap sprite texture onto the minimap and mirrors the texture
        /// and uvRect onto the full map. When no sprite is available, the textures already assigned
        /// are left in place.
        /// </summary>
        private void SyncMinimapTexture()
        {
            if (RadarImage == null)
            {
                return;
            }

            var gm = GameManager.instance;
            Sprite mapSprite = gm != null ? gm.CurrentMap?.MinimapImage : null;
            if (mapSprite != null && mapSprite.texture != null)
            {
                RadarImage.texture = mapSprite.texture;
                RadarImage.color = Color.white;
            }

            // The full map is synced even when no new sprite was found, as long as the minimap
            // already holds a texture.
            if (FullMapRawImage == null || RadarImage.texture == null)
            {
                return;
            }

            FullMapRawImage.texture = RadarImage.texture;
            FullMapRawImage.uvRect = RadarImage.uvRect;
            FullMapRawImage.color = Color.white;
        }

        /// <summary>
        /// Read-only; the only way to assign it is BindFullMapImage.
        /// </summary>
        public RawImage FullMapRawImage
        {
            get
            {
                return fullMapRawImage;
            }
        }
        public bool IsFullMapMode
        {
            get
            {
                return isFullMapMode;
            }
        }

        /// <summary>
        /// Returns short.MaxValue when no full-map canvas exists, so a missing full map compares as
        /// the top-most layer.
        /// </summary>
        public int GetFullMapCanvasSortOrder()
        {
            return _fullMapCanvas != null ? _fullMapCanvas.sortingOrder : short.MaxValue;
        }

        /// <summary>
        /// Used only while the full map is open. It copies the other canvas's sorting layer so that
        /// the order of 32767 is compared within the same layer.
        /// </summary>
        public void KeepFullMapAbove(Canvas canvas)
        {
            if (!isFullMapMode || _fullMapCanvas == null)
            {
                return;
            }

            if (canvas != null)
            {
                _fullMapCanvas.sortingLayerID = canvas.sortingLayerID;
            }

            _fullMapCanvas.sortingOrder = short.MaxValue;
        }

        /// <summary>
        /// OnEnable runs before Start when the object first becomes active, so on first activation
        /// InitializeRadar can run from here and again from Start.
        /// </summary>
        private void OnEnable()
        {
            // HudRoot yoqilganda Awake/Start o'tkazib yuborilgan bo'lsa — darhol tiklash
            if (RadarImage == null || !mapBoundsComputed)
            {
                WakeAfterHudShown();
            }
        }

        /// <summary>
        /// Records initializationTime, picks the RPC view, configures the occlusion mask and
        /// initializes the radar, in that order.
        /// </summary>
        private void Start()
        {
            initializationTime = Time.time;

            // Always prefer GameManager.GameManagerPhotonView — RPCs are registered there, not on RadarManager.
            if (GameManager.instance != null && GameManager.instance.GameManagerPhotonView != null)
            {
                photonView = GameManager.instance.GameManagerPhotonView;
            }
            else
            {
                // Fallback path: a NetworkView is reused from this object or added to it, and the
                // warning marks that RPCs may not be registered on it.
                photonView = GetComponent<NetworkView>();
                if (photonView == null)
                {
                    photonView = gameObject.AddComponent<NetworkView>();
                }
                Debug.LogWarning("[Radar_new] ⚠️ NetworkView created locally on RadarManager");
            }

            // The mask must be configured before InitializeRadar, because calibration can make the
            // radar live on the next Update.
            ConfigureRadarOcclusionMask();
            InitializeRadar();
        }

        private void ConfigureRadarOcclusionMask()
        {
            // Tries the two layer names in turn and falls back to layer 8 when neither exists.
            _weaponLayer = LayerMask.NameToLayer("WeaponLayer");
            if (_weaponLayer < 0)
                _weaponLayer = LayerMask.NameToLayer("Weapon");
            if (_weaponLayer < 0)
                _weaponLayer = DefaultWeaponLayer;

            _playerLayer = LayerMask.NameToLayer("Player");
            _playerHitboxLayer = LayerMask.NameToLayer("PlayerHitbox");
            // Clears only the weapon bit; with the default mask ~0 and layer 8, every layer except
            // 8 remains.
            _radarOcclusionMask &= ~(1 << _weaponLayer);
        }

        /// <summary>
        /// Each frame the player is sampled and the texture re-synced on its timer. After the start
        /// delay, calibration is retried, then the minimap is positioned and the zone overlays are
        /// updated. Only then, at most once per interval, come the LOS and marker passes.
        /// </summary>
        private void Update()
        {
            // Runs before the start delay so that the first drawn frame already has a current
            // position.
            UpdateLocalPlayerPosition();
            if (Time.unscaledTime >= _nextMapTextureSyncAt)
            {
                _nextMapTextureSyncAt = Time.unscaledTime + 0.5f;
                SyncMinimapTexture();
            }

            if (Time.time - initializationTime < delayBeforeFirstUpdate)
                return;

            if (RadarImage == null || !mapBoundsComputed)
            {
                // Map can still stream in after scene load — retry until LoadedMap is up.
                if (!mapBoundsComputed && AutoComputeMapBounds && _calibrationRetryCount < MaxCalibrationRetries)
                {
                    _calibrationRetryCount++;
                    RebuildCalibration();
                }

                if (RadarImage == null || !mapBoundsComputed)
                {
                    return;
                }
            }

            UpdateRadarTransformSmooth();
            // Keep the player pinned to UI center every frame (waypoint-style),
            // independent from the throttled marker/LOS update.
            _localPlayerMapUIPos = MapWorldToMapUI(localPlayerPosition);
            if (hasLocalPlayer && Time.time - initializationTime >= delayBeforeFirstUpdate
                && RadarImage != null && mapBoundsComputed)
            {
                UpdateRadarZoneOverlays();
            }

            // Expensive work: visibility LOS, marker pool, projections (UI stays in UI canvas — not in 3D HUD mesh).
            if (Time.unscaledTime < _nextRadarUpdateAt)
                return;

            // With the default 0.033 the next heavy pass is scheduled 33 ms later; values below
            // 0.016 are raised to 16 ms.
            float interval = Mathf.Max(0.016f, radarUpdateInterval);
            _nextRadarUpdateAt = Time.unscaledTime + interval;
            // Order matters: sizes first, then expiry of ally sightings, then bomb spotting, which
            // can reveal the bomb, and finally the redraw that reads all three.
            EnsureMarkerBaseSizes();
            UpdateAllySeenEnemies();
            UpdateWorldBombSpotting();
            UpdateRadarView();
        }

        /// <summary>
        /// On the full map, rotations and cone positions are re-applied every frame so they follow
        /// turning between throttled refreshes.
        /// </summary>
        private void LateUpdate()
        {
            if (!isFullMapMode || !hasLocalPlayer || _fullMapTransform == null)
            {
                return;
            }

            // The local marker is turned only when it is already parented to the full map, which
            // UpdateRadarView does on its next pass after the map opens.
            if (ThisBallonImage != null && ThisBallonImage.rectTransform.parent == _fullMapTransform)
            {
                ThisBallonImage.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -GetMapMarkerRotationZ(localPlayerYaw));
            }

            foreach (KeyValuePair<int, Image> cone in _teamVisionConeImages)
            {
                if (cone.Value == null || !_teamVisionConePlayerObjects.TryGetValue(cone.Key, out GameObject playerObj) || playerObj == null || !playerObj.activeInHierarchy)
                {
                    continue;
                }

                // Calling GetSmoothedRadarWorldPos here also advances the shared smoothing state
                // for that player ID on every frame.
                Vector3 worldPosition = GetSmoothedRadarWorldPos(cone.Key, GetPlayerRadarWorldPosition(playerObj));
                UpdateTeamVisionConeTransform(cone.Value, worldPosition, GetPlayerRadarFacingYaw(playerObj));
            }
        }
        #endregion

        #region Radar Initialization
        /// <summary>
        /// Locates the minimap image, caches sizes, builds the marker pool and runs the first
        /// calibration. It stops early when no image or canvas can be found.
        /// </summary>
        private void InitializeRadar()
        {
            if (RadarImage == null)
            {
                InGameUI inGameUi = FindFirstObjectByType<InGameUI>();
                if (inGameUi != null)
                {
                    RawImage[] uiImages = inGameUi.GetComponentsInChildren<RawImage>(true);
                    RawImage preferredImage = null;
                    foreach (RawImage uiImage in uiImages)
                    {
                        if (uiImage == null)
                        {
                            continue;
                        }

                        string imageName = uiImage.gameObject.name;
                        // The first child RawImage whose object name contains "radar" or
                        // "minimap", ignoring case, wins; otherwise the first RawImage under
                        // InGameUI is taken.
                        if (imageName.IndexOf("radar", StringComparison.OrdinalIgnoreCase) >= 0
                            || imageName.IndexOf("minimap", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            preferredImage = uiImage;
                            break;
                        }
                    }

                    if (preferredImage == null && uiImages.Length > 0)
                    {
                        preferredImage = uiImages[0];
                    }

                    if (preferredImage != null)
                    {
                        RadarImage = preferredImage;
                    }
                }

                if (RadarImage == null)
                {
                    // GameObject.Find returns plain null when nothing matches, so the ?? chain
                    // moves on to the next name as intended.
                    GameObject radarObj = GameObject.Find("Radar") ?? GameObject.Find("Minimap") ?? GameObject.Find("RadarImage");
                    if (radarObj != null)
                    {
                        RawImage raw = radarObj.GetComponent<RawImage>();
                        if (raw != null)
                        {
                            RadarImage = raw;
                        }
                    }
                }

                if (RadarImage == null)
                {
                    Debug.LogError("[Radar_new] ❌ RadarImage not found! Please assign it in Inspector or make it child of InGameUI");
                    return;
                }
            }

            // Find canvas
            radarCanvas = FindFirstObjectByType<Canvas>();
            if (radarCanvas == null)
            {
                Debug.LogError("[Radar_new] ❌ Canvas not found!");
                return;
            }

            Sprite minimapSprite = null;
            if (GameManager.instance != null && GameManager.instance.CurrentMap != null && GameManager.instance.CurrentMap.MinimapImage != null)
            {
                minimapSprite = GameManager.instance.CurrentMap.MinimapImage;
            }

            // Caches the sprite's source size before the texture is copied onto the images.
            CacheMinimapSpriteSourceSide(minimapSprite);
            SyncMinimapTexture();

            ConfigureFullMapImage();

            // The Mask clips markers parented under the minimap to the minimap graphic;
            // showMaskGraphic keeps the map itself visible.
            Mask mask = RadarImage.gameObject.GetComponent<Mask>();
            if (mask == null)
            {
                mask = RadarImage.gameObject.AddComponent<Mask>();
            }
            mask.showMaskGraphic = true;

            _miniMapTransform = RadarImage.GetComponent<RectTransform>();

            // Get sizes
            CaptureDesignBallonSize();
            // A provisional radius of half the minimap width less 15 px; ApplyMinimapUiSize
            // recomputes it from the parent rect during calibration.
            _radarRadius = Mathf.Max(_miniMapTransform.rect.width, _miniMapTransform.sizeDelta.x) / 2f - 15f;
            _mapSize = Mathf.Max(_miniMapTransform.rect.width, _miniMapTransform.sizeDelta.x);
            _baseMiniMapSize = MinimapUiSquareSize > 1f ? MinimapUiSquareSize : Mathf.Max(_mapSize, 0.001f);
            // Provisional remote marker side: 0.78 of the smaller local marker side;
            // ApplyLocalBallonToMapFit replaces it later.
            float remoteSide = Mathf.Min(_baseLocalBallonSize.x, _baseLocalBallonSize.y) * 0.78f;
            _baseRemoteMarkerSize = new Vector2(remoteSide, remoteSide);

            _markerPool = new RadarMarkerPool(ThisBallonImage, 48);
            if (ThisBallonImage != null)
            {
                // The local marker is registered under −1, an ID the stale-player sweep never
                // removes.
                _markerPool.Register(ThisBallonImage, -1);
            }

            if (AutoComputeMapBounds)
            {
                RebuildCalibration();
            }
        }

        /// <summary>
        /// Chooses between mesh-only calibration and RadarMapCalibration.Build, which can use
        /// spawns. On success it stores the centre, size and flattened bounds, resizes the minimap
        /// and rebuilds the projection.
        /// </summary>
        private void RebuildCalibration()
        {
            if (UseSimpleMapMeshCalibration)
            {
                ApplySimpleMapMeshCalibration();
                return;
            }

            RadarMapCalibration.Result calibrated = RadarMapCalibration.Build(
                GameManager.instance != null ? GameManager.instance.CurrentMap : null,
                AutoDeriveMapSizeFromSpawns,
                SpawnBoundsPaddingMultiplier);

            // This flag gates all drawing in Update and SetFullMapMode, so a failed build leaves
            // the radar blank until a later retry succeeds.
            mapBoundsComputed = calibrated.IsValid;

            if (!mapBoundsComputed)
            {
                Debug.LogWarning("[Radar_new] Failed to calibrate radar map");
                return;
            }

            MapCenterPosition = calibrated.Center;
            MapGlobalSize = calibrated.Size;
            // The bounds are flat, with height 0 at y = 0. As a result TryPlaceTeamPingFromFullMap
            // starts its ray at max(100, playerY + 100) and casts 500 m downward.
            mapWorldBounds = new Bounds(
                new Vector3((calibrated.BoundsMin.x + calibrated.BoundsMax.x) * 0.5f, 0f, (calibrated.BoundsMin.z + calibrated.BoundsMax.z) * 0.5f),
                new Vector3(calibrated.BoundsMax.x - calibrated.BoundsMin.x, 0f, calibrated.BoundsMax.z - calibrated.BoundsMin.z));
            // Must run before BuildProjection, because the projection copies the UI width and
            // height that this call sets.
            ApplyMinimapUiSize();

            UseWorldOriginForRadar = false;
            projection = BuildProjection(calibrated);
        }

        /// <summary>
        /// Public entry point for mesh-only calibration; on success it sets the same state as
        /// RebuildCalibration.
        /// </summary>
        public void ApplySimpleMapMeshCalibration()
        {
            RadarMapCalibration.Result calibrated = RadarMapCalibration.BuildFromMapRoot(
                MapRootOverride != null ? MapRootOverride : GetCurrentMapRoot(),
                SimpleMapPadding);

            mapBoundsComputed = calibrated.IsValid;

            if (!mapBoundsComputed)
            {
                Debug.LogWarning("[Radar_new] Failed to calibrate radar using map mesh only.");
                return;
            }

            MapCenterPosition = calibrated.Center;
            MapGlobalSize = calibrated.Size;
            mapWorldBounds = new Bounds(
                new Vector3((calibrated.BoundsMin.x + calibrated.BoundsMax.x) * 0.5f, 0f, (calibrated.BoundsMin.z + calibrated.BoundsMax.z) * 0.5f),
                new Vector3(calibrated.BoundsMax.x - calibrated.BoundsMin.x, 0f, calibrated.BoundsMax.z - calibrated.BoundsMin.z));
            ApplyMinimapUiSize();

            UseWorldOriginForRadar = false;
            projection = BuildProjection(calibrated);
        }

        /// <summary>
        /// Resolves the map root in this order: the current map's prefab, MapRootOverride, the
        /// first "MapRoot"-tagged object, and then a name-based scan that keeps the object whose
        /// enabled renderers span the largest XZ area.
        /// </summary>
        private GameObject GetCurrentMapRoot()
        {
            if (GameManager.instance != null && GameManager.instance.CurrentMap != null && GameManager.instance.CurrentMap.MapPrefab != null)
            {
                return GameManager.instance.CurrentMap.MapPrefab;
            }

            if (MapRootOverride != null)
            {
                return MapRootOverride;
            }

            // FindGameObjectsWithTag throws when the tag is not defined in the project; the empty
            // catch lets the name scan run instead.
            try
            {
                GameObject[] tagged = GameObject.FindGameObjectsWithTag("MapRoot");
                if (tagged != null && tagged.Length > 0)
                {
                    return tagged[0];
                }
            }
            catch
            {
            }

            GameObject best = null;
            float bestArea = -1f;
            foreach (GameObject go in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                if (go == null)
                {
                    continue;
                }

                string name = go.name.ToLowerInvariant();
                // An object must have a map-like name and none of the prop-like words below to be
                // considered.
                if (!(name.Contains("map") || name.Contains("arena") || name.Contains("terrain") || name.Contains("ground") || name.Contains("playarea") || name.Contains("level")))
                {
                    continue;
                }

                if (name.Contains("prop") || name.Contains("rock") || name.Contains("mountain") || name.Contains("tree") ||
                    name.Contains("deco") || name.Contains("cliff") || name.Contains("crate") || name.Contains("barrel") ||
                    name.Contains("house") || name.Contains("building") || name.Contains("foliage") || name.Contains("bridge"))
                {
                    continue;
                }

                Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
                if (rs == null || rs.Length == 0)
                {
                    continue;
                }

                // Merges the bounds of the enabled renderers. For example, a 120 × 80 m ground
                // (area 9600) beats a 50 × 50 m arena (area 2500).
                Bounds combined = default;
                bool any = false;
                for (int i = 0; i < rs.Length; i++)
                {
                    if (rs[i] == null || !rs[i].enabled)
                    {
                        continue;
                    }

                    if (!any)
                    {
                        combined = rs[i].bounds;
                        any = true;
                    }
                    else
                    {
                        combined.Encapsulate(rs[i].bounds);
                    }
                }

                if (!any)
                {
                    continue;
                }

                float area = combined.size.x * combined.size.z;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = go;
                }
            }

            return best;
        }

        /// <summary>
        /// Builds the projection from the calibrated bounds. WorldCover is the longer side times
        /// the cover multiplier: bounds of 100 × 80 m give 110 m, so a 538.2 px minimap draws about
        /// 4.89 px per metre. WorldYaw is set to 0.
        /// </summary>
        private RadarProjection BuildProjection(RadarMapCalibration.Result calibrated)
        {
            float calibratedWidth = Mathf.Max(calibrated.BoundsMax.x - calibrated.BoundsMin.x, 0.001f);
            float calibratedHeight = Mathf.Max(calibrated.BoundsMax.z - calibrated.BoundsMin.z, 0.001f);

            // The minimap sprite is captured by an orthographic camera with
            // orthographicSize = GetObjectSize() * 0.55, so the visible window is
            // max(mapSide) * (2 * 0.55) square = max(mapSide) * MinimapCaptureCoverMultiplier.
            // WorldCover must equal that visible mapSide so 1m of world maps onto the
            // correct fraction of the 520px sprite (0.91 m/px), projecting walls
            // identically for every player regardless of map aspect.
            float multiplier = MinimapCaptureCoverMultiplier > 0.5f
                ? MinimapCaptureCoverMultiplier
                : 1.10f;
            float coverSide = Mathf.Max(calibratedWidth, calibratedHeight) * multiplier;

            return new RadarProjection
            {
                BoundsMin = calibrated.BoundsMin,
                BoundsMax = calibrated.BoundsMax,
                Center = MapCenterPosition,
                WorldYaw = 0f,
                UiMapWidth = _uiMapWidth > 0.01f ? _uiMapWidth : _mapSize,
                UiMapHeight = _uiMapHeight > 0.01f ? _uiMapHeight : _mapSize,
                WorldCover = coverSide
            };
        }

        /// <summary>
        /// Forces the minimap to a centred square of MinimapUiSquareSize × zoom, stores that side
        /// as the UI map size and derives the clamp radius from the parent rect, then refits the
        /// local marker.
        /// </summary>
        private void ApplyMinimapUiSize()
        {
            if (_miniMapTransform == null)
            {
                return;
            }

            float zoom = Mathf.Max(0.5f, MinimapZoomMultiplier);

            float baseSide = MinimapUiSquareSize > 1f ? MinimapUiSquareSize : 520f;
            float targetSide = baseSide * zoom;
            _miniMapTransform.anchorMin = _miniMapTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _miniMapTransform.sizeDelta = new Vector2(targetSide, targetSide);
            _miniMapTransform.localScale = Vector3.one;

            _uiMapWidth = targetSide;
            _uiMapHeight = targetSide;
            _mapSize = targetSide;
            _baseMiniMapSize = baseSide;

            RectTransform parentRect = _miniMapTransform.parent as RectTransform;
            // A parent whose smaller side is 300 px gives a radius of 135 px. A 40 px parent would
            // give 5 px, which falls below 10, so the full half side of 20 px is used instead.
            float parentSide = parentRect != null ? Mathf.Min(parentRect.rect.width, parentRect.rect.height) : targetSide;
            _radarRadius = (parentSide * 0.5f) - 15f;
            if (_radarRadius < 10f)
            {
                _radarRadius = parentSide * 0.5f;
            }

            ApplyLocalBallonToMapFit();
        }

        /// <summary>
        /// Stores the larger side of the sprite rect, at least 1 px, in both fields; without a
        /// sprite it keeps the inspector value, or 569 when that is 1 or less.
        /// </summary>
        private void CacheMinimapSpriteSourceSide(Sprite minimapSprite)
        {
            float spriteSide = MinimapSpriteSourceSide > 1f ? MinimapSpriteSourceSide : 569f;
            if (minimapSprite != null)
            {
                float w = minimapSprite.rect.width;
                float h = minimapSprite.rect.height;
                spriteSide = Mathf.Max(w, h, 1f);
            }
            else
            {
                Debug.LogWarning($"[RadarSize] Minimap sprite missing, fallback sourceSide={spriteSide:F3}");
            }

            _minimapSpriteSourceSide = spriteSide;
            MinimapSpriteSourceSide = spriteSide;
        }

        /// <summary>
        /// Prepares the full-map image. It is moved under the root canvas, given its own
        /// override-sorting canvas at order 32767 with a GraphicRaycaster so clicks reach its
        /// EventTrigger, and centred at an unrotated 900 × 900 size when its size has collapsed.
        /// </summary>
        private void ConfigureFullMapImage()
        {
            if (FullMapRawImage == null)
            {
                return;
            }

            SyncMinimapTexture();
            _fullMapTransform = FullMapRawImage.rectTransform;
            FullMapRawImage.color = Color.white;
            // Receives raycasts only while open, so a closed map does not catch clicks.
            FullMapRawImage.raycastTarget = isFullMapMode;

            // RectMask2D clips the markers, cones and overlays parented under the full map to its
            // rect.
            if (FullMapRawImage.GetComponent<RectMask2D>() == null)
            {
                FullMapRawImage.gameObject.AddComponent<RectMask2D>();
            }

            if (_fullMapTransform != null)
            {
                // The search starts at the parent so the Canvas this method adds to the image
                // itself is not found as the parent canvas.
                Canvas parentCanvas = _fullMapTransform.parent != null
                    ? _fullMapTransform.parent.GetComponentInParent<Canvas>(true)
                    : null;
                if (parentCanvas == null)
                {
                    parentCanvas = FullMapRawImage.canvas;
                }

                Canvas rootCanvas = parentCanvas != null ? parentCanvas.rootCanvas : null;
                RectTransform rootRect = rootCanvas != null ? rootCanvas.transform as RectTransform : null;
                if (rootRect != null && rootRect != _fullMapTransform && _fullMapTransform.parent != rootRect)
                {
                    _fullMapTransform.SetParent(rootRect, false);
                }

                _fullMapCanvas = FullMapRawImage.GetComponent<Canvas>();
                if (_fullMapCanvas == null)
                {
                    _fullMapCanvas = FullMapRawImage.gameObject.AddComponent<Canvas>();
                }

                if (_fullMapCanvas.GetComponent<GraphicRaycaster>() == null)
                {
                    _fullMapCanvas.gameObject.AddComponent<GraphicRaycaster>();
                }

                _fullMapCanvas.overrideSorting = true;
                _fullMapCanvas.sortingOrder = short.MaxValue;
                if (rootCanvas != null)
                {
                    _fullMapCanvas.sortingLayerID = rootCanvas.sortingLayerID;
                    _fullMapCanvas.targetDisplay = rootCanvas.targetDisplay;
                }

                _fullMapTransform.anchorMin = _fullMapTransform.anchorMax = _fullMapTransform.pivot = new Vector2(0.5f, 0.5f);
                _fullMapTransform.anchoredPosition = Vector2.zero;
                if (_fullMapTransform.sizeDelta.x <= 1f || _fullMapTransform.sizeDelta.y <= 1f)
                {
                    _fullMapTransform.sizeDelta = new Vector2(900f, 900f);
                }
                _fullMapTransform.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Public hook that supplies the full-map image; it configures the image and attaches the
        /// click handler used for map pings.
        /// </summary>
        public void BindFullMapImage(RawImage fullMapImage)
        {
            if (fullMapImage == null)
            {
                Debug.LogError("[RadarManager] FullMapRawImage binding is null.", this);
                return;
            }

            fullMapRawImage = fullMapImage;
            ConfigureFullMapImage();
            BindFullMapClickHandler();
        }

        /// <summary>
        /// Attaches a PointerClick entry to the current full-map image. Calling again for the same
        /// image does nothing, and a previous image's entry is removed first. An existing
        /// EventTrigger is reused and marked as not owned.
        /// </summary>
        private void BindFullMapClickHandler()
        {
            if (FullMapRawImage == null || _boundFullMapInputImage == FullMapRawImage)
            {
                return;
            }

            if (_fullMapEventTrigger != null && _fullMapClickEntry != null)
            {
                _fullMapClickEntry.callback.RemoveListener(OnFullMapPointerClick);
                _fullMapEventTrigger.triggers.Remove(_fullMapClickEntry);
            }

            _fullMapEventTrigger = FullMapRawImage.GetComponent<EventTrigger>();
            if (_fullMapEventTrigger == null)
            {
                _fullMapEventTrigger = FullMapRawImage.gameObject.AddComponent<EventTrigger>();
                _ownsFullMapEventTrigger = true;
            }
            else
            {
                _ownsFullMapEventTrigger = false;
            }

            if (_fullMapEventTrigger.triggers == null)
            {
                _fullMapEventTrigger.triggers = new List<EventTrigger.Entry>();
            }

            _fullMapClickEntry = new EventTrigger.Entry
            {
                eventID = EventTriggerType.PointerClick
            };
            _fullMapClickEntry.callback.AddListener(OnFullMapPointerClick);
            _fullMapEventTrigger.triggers.Add(_fullMapClickEntry);
            _boundFullMapInputImage = FullMapRawImage;
        }

        /// <summary>
        /// Only pointer events carry a screen position, so other event data is ignored.
        /// </summary>
        private void OnFullMapPointerClick(BaseEventData eventData)
        {
            if (eventData is PointerEventData pointerEventData)
            {
                TryPlaceTeamPingFromFullMap(pointerEventData.position);
            }
        }

        /// <summary>
        /// Records the local marker's authored size once per instance, falling back to its rect
        /// size and then to 54 × 54. Later calls reuse that value.
        /// </summary>
        private void CaptureDesignBallonSize()
        {
            if (ThisBallonImage == null)
            {
                _designLocalBallonSize = new Vector2(54f, 54f);
                _baseLocalBallonSize = _designLocalBallonSize;
                return;
            }

            // Capture once per scene load: after ApplyLocalBallonToMapFit rect can equal ~scaled size,
            // and blindly multiplying scale made the marker grow every radar refresh.
            if (!_capturedDesignBallonSize)
            {
                Vector2 authored = ThisBallonImage.rectTransform.sizeDelta;
                if (authored.x > 4f && authored.y > 4f)
                {
                    _designLocalBallonSize = authored;
                }
                else
                {
                    Rect uiRect = ThisBallonImage.rectTransform.rect;
                    _designLocalBallonSize = uiRect.width > 4f && uiRect.height > 4f
                        ? new Vector2(uiRect.width, uiRect.height)
                        : new Vector2(54f, 54f);
                }
                _capturedDesignBallonSize = true;
            }

            _baseLocalBallonSize = _designLocalBallonSize;
        }

        /// <summary>
        /// Resizes the local marker to the resolved side at unit scale. Remote markers get 0.85 of
        /// that side but never less than 32; a side of 18 gives 32.
        /// </summary>
        private void ApplyLocalBallonToMapFit()
        {
            if (ThisBallonImage == null)
            {
                return;
            }

            CaptureDesignBallonSize();

            float side = ResolveLocalBallonSide();
            RectTransform rect = ThisBallonImage.rectTransform;
            rect.sizeDelta = new Vector2(side, side);
            rect.localScale = Vector3.one;
            _baseLocalBallonSize = new Vector2(side, side);
            float remoteSide = Mathf.Max(32f, side * 0.85f);
            _baseRemoteMarkerSize = new Vector2(remoteSide, remoteSide);
        }

        /// <summary>
        /// Examples: 18 stays 18; 5 becomes 28; 60 becomes 30; 100 becomes 50, since the halving
        /// happens only once.
        /// </summary>
        private float ResolveLocalBallonSide()
        {
            float side = LocalBallonUiSize > 8f ? LocalBallonUiSize : FullBombSiteMarkerSize;
            if (side > 40f)
            {
                side *= 0.5f;
            }

            return side;
        }

        /// <summary>
        /// Recovers after the HUD is shown again. Cached player references are dropped, and any
        /// spectator target too, so a spectator view must call SetSpectatorFollowTarget again.
        /// Initialization or calibration is redone when missing, and both images are reactivated.
        /// </summary>
        public void WakeAfterHudShown()
        {
            cachedLocalPlayerObject = null;
            _cachedLocalPlayerPhotonView = null;
            _spectatorFollowTarget = null;
            _spectatorPerspectivePlayer = null;

            if (RadarImage == null)
            {
                InitializeRadar();
            }
            else if (_miniMapTransform == null)
            {
                _miniMapTransform = RadarImage.GetComponent<RectTransform>();
            }

            if (_fullMapTransform == null)
            {
                ConfigureFullMapImage();
            }

            if (!mapBoundsComputed && AutoComputeMapBounds)
            {
                // Resets the retry budget so Update gets eight fresh calibration attempts.
                _calibrationRetryCount = 0;
                RebuildCalibration();
            }

            if (ThisBallonImage != null && !ThisBallonImage.gameObject.activeSelf)
            {
                ThisBallonImage.gameObject.SetActive(true);
            }

            if (RadarImage != null && !RadarImage.gameObject.activeSelf)
            {
                RadarImage.gameObject.SetActive(true);
            }
        }

        public void SetSpectatorFollowTarget(Transform target)
        {
            SetSpectatorFollowTarget(target, null);
        }

        /// <summary>
        /// The target object and hasLocalPlayer are set immediately, so the next UpdateRadarView
        /// has a centre before the next Update samples it.
        /// </summary>
        public void SetSpectatorFollowTarget(Transform target, MultiplayerPlayer perspectivePlayer)
        {
            _spectatorFollowTarget = target;
            _spectatorPerspectivePlayer = perspectivePlayer;
            CenterOnPlayer = true;
            cachedLocalPlayerObject = target != null ? target.gameObject : null;
            hasLocalPlayer = target != null;
        }

        /// <summary>
        /// Drops the follow target; the local player is found again on the next sample, through the
        /// tag object or a scan.
        /// </summary>
        public void ClearSpectatorFollowTarget()
        {
            _spectatorFollowTarget = null;
            _spectatorPerspectivePlayer = null;
            cachedLocalPlayerObject = null;
            hasLocalPlayer = false;
        }
        #endregion

        #region Local Player Tracking
        /// <summary>
        /// Picks the radar centre in priority order: an active spectator target, the roster
        /// player's tag object, the cached local object, the cached view with its movement
        /// controller, and finally a full NetworkView scan limited to once every 1.25 s. Between
        /// scans with nothing found, hasLocalPlayer stays false.
        /// </summary>
        private void UpdateLocalPlayerPosition()
        {
            if (_spectatorFollowTarget != null && _spectatorFollowTarget.gameObject.activeInHierarchy)
            {
                // Zero velocity is passed, so velocity prediction never shifts a spectated target.
                ApplyRadarSample(
                    _spectatorFollowTarget.position,
                    _spectatorFollowTarget.eulerAngles.y,
                    Vector3.zero,
                    0f);
                hasLocalPlayer = true;
                return;
            }

            if (TryBindLocalPlayerFromTagObject())
            {
                return;
            }

            if (cachedLocalPlayerObject != null && cachedLocalPlayerObject.activeInHierarchy && IsOurLocalPlayerObject(cachedLocalPlayerObject))
            {
                ApplyRadarSampleFromMovement(cachedLocalPlayerObject);
                hasLocalPlayer = true;
                return;
            }

            if (_cachedLocalPlayerPhotonView != null
                && _cachedLocalPlayerPhotonView.gameObject.activeInHierarchy
                && _cachedLocalPlayerPhotonView.isMine
                && _localMovement != null
                && _localMovement.gameObject.activeInHierarchy)
            {
                cachedLocalPlayerObject = _localMovement.gameObject;
                ApplyRadarSampleFromMovement(_localMovement.gameObject);
                hasLocalPlayer = true;
                return;
            }

            if (Time.unscaledTime < _nextPhotonViewScanAt)
            {
                // Between scans the radar behaves as if there were no local player, and
                // UpdateRadarView only animates pings.
                hasLocalPlayer = false;
                return;
            }

            _nextPhotonViewScanAt = Time.unscaledTime + PhotonViewRescanInterval;
            cachedLocalPlayerObject = null;
            _localMovement = null;
            _cachedLocalPlayerPhotonView = null;
            // Takes the first active, owned view that looks like a player, preferring a movement
            // controller and falling back to PlayerStats.
            NetworkView[] views = FindObjectsByType<NetworkView>(FindObjectsSortMode.None);
            foreach (NetworkView pv in views)
            {
                if (pv == null || !pv.gameObject.activeInHierarchy || !pv.isMine)
                {
                    continue;
                }

                if (!IsPlayerPhotonView(pv))
                {
                    continue;
                }

                PlayerMovementController pmc = pv.GetComponent<PlayerMovementController>()
                    ?? pv.GetComponentInChildren<PlayerMovementController>();
                if (pmc != null && pmc.gameObject.activeInHierarchy)
                {
                    cachedLocalPlayerObject = pmc.gameObject;
                    _cachedLocalPlayerPhotonView = pv;
                    BindLocalMovement(pmc);
                    ApplyRadarSampleFromMovement(pmc.gameObject);
                    hasLocalPlayer = true;
                    return;
                }

                PlayerStats playerStats = pv.GetComponentInChildren<PlayerStats>();
                if (playerStats != null && playerStats.gameObject.activeInHierarchy)
                {
                    cachedLocalPlayerObject = playerStats.gameObject;
                    _cachedLocalPlayerPhotonView = pv;
                    BindLocalMovement(playerStats.PlayerMovementController);
                    ApplyRadarSampleFromMovement(playerStats.gameObject);
                    hasLocalPlayer = true;
                    return;
                }
            }

            hasLocalPlayer = false;
            return;
        }

        private void BindLocalMovement(PlayerMovementController movement)
        {
            _localMovement = movement;
        }

        /// <summary>
        /// Samples position and yaw for a player root. An already bound _localMovement is kept; a
        /// controller is looked up on playerRoot only when none is bound. Without a controller, or
        /// when syncing is off, the raw transform is used.
        /// </summary>
        private void ApplyRadarSampleFromMovement(GameObject playerRoot)
        {
            if (playerRoot == null)
            {
                return;
            }

            if (_localMovement == null)
            {
                _localMovement = playerRoot.GetComponent<PlayerMovementController>()
                    ?? playerRoot.GetComponentInChildren<PlayerMovementController>();
            }

            if (_localMovement != null)
            {
                BindLocalMovement(_localMovement);
            }

            if (syncFromMovementController && _localMovement != null)
            {
                Vector3 vel = _localMovement.GetHorizontalVelocity();
                float spd = _localMovement.HorizontalSpeed;
                ApplyRadarSample(_localMovement.GetRadarWorldPosition(), _localMovement.GetRadarFacingYaw(), vel, spd);
                return;
            }

            ApplyRadarSample(playerRoot.transform.position, playerRoot.transform.eulerAngles.y, Vector3.zero, 0f);
        }

        /// <summary>
        /// Stores the sample. With prediction on, the position moves by velocity × deltaTime ×
        /// factor: 6 m/s at a 0.016 s frame and factor 0.15 adds 0.0144 m.
        /// </summary>
        private void ApplyRadarSample(Vector3 worldPos, float yaw, Vector3 horizontalVelocity, float horizontalSpeed)
        {
            if (predictMarkerByVelocity && horizontalVelocity.sqrMagnitude > 0.01f)
            {
                float predictSeconds = Time.deltaTime * velocityPredictionFactor;
                worldPos += horizontalVelocity * predictSeconds;
            }

            localPlayerPosition = worldPos;
            localPlayerYaw = yaw;
        }

        /// <summary>
        /// Binds the local player through the roster player's tag object. A missing NetworkView is
        /// accepted as ours; only a view that is present and not owned rejects the object.
        /// </summary>
        private bool TryBindLocalPlayerFromTagObject()
        {
            if (MultiplayerNetwork.player == null)
            {
                return false;
            }

            GameObject tagObj = MultiplayerNetwork.player.TagObject as GameObject;
            if (tagObj == null || !tagObj.activeInHierarchy)
            {
                return false;
            }

            PlayerStats stats = tagObj.GetComponent<PlayerStats>()
                ?? tagObj.GetComponentInChildren<PlayerStats>();
            if (stats == null)
            {
                return false;
            }

            var pv = stats.PlayerPhotonView ?? stats.GetComponent<NetworkView>();
            if (pv != null && !pv.isMine)
            {
                return false;
            }

            cachedLocalPlayerObject = stats.gameObject;
            _cachedLocalPlayerPhotonView = pv;
            BindLocalMovement(stats.PlayerMovementController);
            ApplyRadarSampleFromMovement(stats.gameObject);
            hasLocalPlayer = true;
            return true;
        }

        /// <summary>
        /// Uses the movement controller's radar position when there is one, otherwise the transform
        /// position, and Vector3.zero for null.
        /// </summary>
        private static Vector3 GetPlayerRadarWorldPosition(GameObject playerObj)
        {
            if (playerObj == null)
            {
                return Vector3.zero;
            }

            PlayerMovementController movement = playerObj.GetComponent<PlayerMovementController>()
                ?? playerObj.GetComponentInChildren<PlayerMovementController>();
            if (movement != null)
            {
                return movement.GetRadarWorldPosition();
            }

            return playerObj.transform.position;
        }

        /// <summary>
        /// Yaw counterpart of the method above; it returns 0 for null.
        /// </summary>
        private static float GetPlayerRadarFacingYaw(GameObject playerObj)
        {
            if (playerObj == null)
            {
                return 0f;
            }

            PlayerMovementController movement = playerObj.GetComponent<PlayerMovementController>()
                ?? playerObj.GetComponentInChildren<PlayerMovementController>();
            if (movement != null)
            {
                return movement.GetRadarFacingYaw();
            }

            return playerObj.transform.eulerAngles.y;
        }

        /// <summary>
        /// A view counts as a player when it is not the GameManager's, not under a weapon or
        /// dropped pickup, and carries PlayerStats in its children, or a movement or client-bot
        /// controller on itself.
        /// </summary>
        private static bool IsPlayerPhotonView(NetworkView pv)
        {
            if (pv == null) return false;

            if (pv.GetComponent<GameManager>() != null) return false;
            if (pv.GetComponentInParent<PlayerWeapon>() != null) return false;
            if (pv.GetComponentInParent<DroppedWeaponPickup>() != null) return false;

            return pv.GetComponentInChildren<PlayerStats>() != null
                   || pv.GetComponent<PlayerMovementController>() != null
                   || pv.GetComponent<ClientBotController>() != null;
        }

        /// <summary>
        /// Prefers the ownership recorded on PlayerStats; otherwise the object's own view must be
        /// owned and pass IsPlayerPhotonView.
        /// </summary>
        private bool IsOurLocalPlayerObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            var stats = go.GetComponent<PlayerStats>();
            if (stats?.PlayerPhotonView != null)
            {
                return stats.PlayerPhotonView.isMine;
            }

            var pv = go.GetComponent<NetworkView>();
            return pv != null && pv.isMine && IsPlayerPhotonView(pv);
        }

        /// <summary>
        /// Keeps the viewer at the minimap's centre by moving the pivot onto the viewer's UI
        /// position. With a 538.2 px map and the player at (53.82, 0), the pivot becomes (0.6,
        /// 0.5); a zero anchoredPosition then puts that point at the parent's centre, and rotation
        /// turns the map about the player.
        /// </summary>
        private void UpdateRadarTransformSmooth()
        {
            if (!hasLocalPlayer || _miniMapTransform == null)
            {
                return;
            }

            Vector2 playerUiPos = MapWorldToMapUI(localPlayerPosition);
            Vector2 mapSize = _miniMapTransform.sizeDelta;
            _miniMapTransform.pivot = new Vector2(
                0.5f + (mapSize.x > 0.001f ? playerUiPos.x / mapSize.x : 0f),
                0.5f + (mapSize.y > 0.001f ? playerUiPos.y / mapSize.y : 0f));
            _miniMapTransform.anchoredPosition = Vector2.zero;

            float targetRotationZ = GetMapMarkerRotationZ(localPlayerYaw);
            if (!_hasSmoothedRadarRotation)
            {
                _smoothedRadarRotationZ = targetRotationZ;
                _hasSmoothedRadarRotation = true;
            }
            else
            {
                // Exponential damping keeps the minimap readable without making turns feel late.
                float t = 1f - Mathf.Exp(-45f * Time.unscaledDeltaTime);
                _smoothedRadarRotationZ = Mathf.LerpAngle(_smoothedRadarRotationZ, targetRotationZ, t);
            }

            // Rotate map so the player's viewing direction points UP (away from camera)
            _miniMapTransform.localRotation = Quaternion.Euler(0f, 0f, _smoothedRadarRotationZ);
        }
        #endregion

        #region Radar View Updates
        /// <summary>
        /// Rebuilds all markers for one throttled pass. It places and styles the local marker,
        /// prunes state for players who left, splits the other players into teammates and enemies,
        /// draws them, and then adds the bomb, site icons and pings.
        /// </summary>
        private void UpdateRadarView()
        {
            if (!hasLocalPlayer)
            {
                // Pings keep fading and expiring even when no player is bound; their minimap icons
                // are hidden in that state.
                UpdateTeamPingMarkers();
                return;
            }

            _localPlayerMapUIPos = MapWorldToMapUI(localPlayerPosition);
            // Every exit after BeginIteration also calls EndIteration, so the pool's bracket stays
            // balanced.
            _markerPool.BeginIteration();

            MultiplayerPlayer[] allPlayers = MultiplayerNetwork.playerList;
            MultiplayerPlayer localRosterPlayer = MultiplayerNetwork.player;
            // While spectating with a known perspective player, team decisions use that player
            // instead of the local roster seat.
            MultiplayerPlayer myPlayer = _spectatorFollowTarget != null && _spectatorPerspectivePlayer != null
                ? _spectatorPerspectivePlayer
                : localRosterPlayer;
            if (myPlayer == null)
            {
                _markerPool.EndIteration();
                return;
            }

            MultiplayerTeams.Team myTeam = TeamExtensions.GetTeam(myPlayer);
            DrawFullMapTeamVisionCones(allPlayers, myPlayer, myTeam);

            if (ThisBallonImage != null)
            {
                // On the minimap the local marker lives in the minimap's parent, which does not
                // rotate, so it stays upright at the centre. On the full map it sits on the panel
                // at its projected position and is turned by its yaw.
                RectTransform mapMarkerParent = isFullMapMode && _fullMapTransform != null
                    ? _fullMapTransform
                    : (_miniMapTransform.parent as RectTransform ?? _miniMapTransform);
                if (ThisBallonImage.transform.parent != mapMarkerParent)
                {
                    ThisBallonImage.transform.SetParent(mapMarkerParent, false);
                }

                RectTransform localBallonRect = ThisBallonImage.GetComponent<RectTransform>();
                if (localBallonRect != null)
                {
                    localBallonRect.anchoredPosition = isFullMapMode
                        ? MapWorldToFullRadar(localPlayerPosition)
                        : Vector2.zero;
                    Vector2 centeredAnchor = new Vector2(0.5f, 0.5f);
                    if (localBallonRect.anchorMin != centeredAnchor ||
                        localBallonRect.anchorMax != centeredAnchor ||
                        localBallonRect.pivot != centeredAnchor)
                    {
                        localBallonRect.anchorMin = localBallonRect.anchorMax = localBallonRect.pivot = centeredAnchor;
                    }
                    localBallonRect.localRotation = isFullMapMode
                        ? Quaternion.Euler(0f, 0f, -GetMapMarkerRotationZ(localPlayerYaw))
                        : Quaternion.identity;
                }

                Color ballonColor = myTeam == MultiplayerTeams.Team.red ? RedTeamColor : BlueTeamColor;
                bool isLocalBomber = false;
                GameManager gm = GameManager.instance;
                // The carrier icon is considered only before the bomb is planted. BombManager is
                // asked first, then the followed or local movement controller's hasBomb flag.
                if (gm != null && gm.IsBombGameModeActive() && !gm.IsBombPlanted)
                {
                    BombManager bomb = BombManager.Instance;
                    if (bomb != null && bomb.IsBomberPlayer(myPlayer))
                    {
                        isLocalBomber = true;
                    }
                    else
                    {
                        PlayerMovementController myMove = _spectatorFollowTarget != null
                            ? _spectatorFollowTarget.GetComponent<PlayerMovementController>()
                              ?? _spectatorFollowTarget.GetComponentInChildren<PlayerMovementController>()
                            : _localMovement;
                        if (myMove != null && myMove.hasBomb)
                        {
                            isLocalBomber = true;
                        }
                    }
                }

                ThisBallonImage.sprite = isLocalBomber && ResolveBombCarrierMarkerSprite() != null
                    ? ResolveBombCarrierMarkerSprite()
                    : PlayerMarkerSprite;
                ThisBallonImage.color = ballonColor;
                ThisBallonImage.preserveAspect = true;
                ApplyLocalPlayerBallonSize();
            }

            // Remove markers owned by players that are no longer in the room.
            _radarAliveIdsScratch.Clear();
            for (int a = 0; a < allPlayers.Length; a++)
            {
                if (allPlayers[a] != null)
                {
                    _radarAliveIdsScratch.Add(allPlayers[a].ID);
                }
            }

            // IDs are copied into a list first because removing from the pool while enumerating
            // GetIds would change the collection being read.
            _radarIdListScratch.Clear();
            foreach (int id in _markerPool.GetIds())
            {
                _radarIdListScratch.Add(id);
            }
            for (int i = 0; i < _radarIdListScratch.Count; i++)
            {
                int id = _radarIdListScratch[i];
                // Skips the local marker, the bomb marker and every lost-marker ID, which all lie
                // at 100000 or above; those have their own cleanup.
                if (id == -1 || id == BombWorldMarkerId || id >= LostEnemyMarkerId(0))
                {
                    continue;
                }

                if (!_radarAliveIdsScratch.Contains(id))
                {
                    _markerPool.Remove(id);
                }
            }

            // The same leaver sweep runs over the death timers, expired-dead IDs and lost markers,
            // so a returning ID starts with clean state.
            _radarIdListScratch.Clear();
            foreach (int id in _deadPlayersTimer.Keys)
            {
                _radarIdListScratch.Add(id);
            }
            for (int i = 0; i < _radarIdListScratch.Count; i++)
            {
                int id = _radarIdListScratch[i];
                if (!_radarAliveIdsScratch.Contains(id))
                {
                    _deadPlayersTimer.Remove(id);
                }
            }

            _radarIdListScratch.Clear();
            foreach (int id in _expiredDeadMarkerIds)
            {
                _radarIdListScratch.Add(id);
            }
            for (int i = 0; i < _radarIdListScratch.Count; i++)
            {
                int id = _radarIdListScratch[i];
                if (!_radarAliveIdsScratch.Contains(id))
                {
                    _expiredDeadMarkerIds.Remove(id);
                }
            }

            _radarIdListScratch.Clear();
            foreach (int id in _lostEnemyMarkers.Keys)
            {
                _radarIdListScratch.Add(id);
            }
            for (int i = 0; i < _radarIdListScratch.Count; i++)
            {
                int id = _radarIdListScratch[i];
                if (!_radarAliveIdsScratch.Contains(id))
                {
                    _lostEnemyMarkers.Remove(id);
                }
            }

            _teammatePlayersScratch.Clear();
            _enemyPlayersScratch.Clear();
            // Skips null entries, the local seat and the viewer. A spectating viewer puts everyone
            // in the enemy list; otherwise teammates and non-spectator enemies are split and other
            // spectators are left out.
            for (int i = 0; i < allPlayers.Length; i++)
            {
                MultiplayerPlayer player = allPlayers[i];
                if (player == null || player.IsLocal || player.ID == myPlayer.ID)
                {
                    continue;
                }

                GameObject playerObj = ResolveRadarPlayerObject(player);
                if (playerObj == null)
                {
                    // A player without a resolvable object loses its marker for this pass.
                    _markerPool.Remove(player.ID);
                    continue;
                }

                MultiplayerTeams.Team playerTeam = TeamExtensions.GetTeam(player);
                if (myTeam == MultiplayerTeams.Team.spectators)
                {
                    _enemyPlayersScratch.Add(new RadarPlayerEntry(player, playerObj));
                    continue;
                }

                if (playerTeam == myTeam)
                {
                    _teammatePlayersScratch.Add(new RadarPlayerEntry(player, playerObj));
                }
                else if (playerTeam != MultiplayerTeams.Team.spectators)
                {
                    _enemyPlayersScratch.Add(new RadarPlayerEntry(player, playerObj));
                }
            }

            for (int i = 0; i < _teammatePlayersScratch.Count; i++)
            {
                RadarPlayerEntry entry = _teammatePlayersScratch[i];
                DrawMarker(entry.Player, entry.Object, myTeam, false);
            }

            for (int i = 0; i < _enemyPlayersScratch.Count; i++)
            {
                RadarPlayerEntry entry = _enemyPlayersScratch[i];
                DrawMarker(entry.Player, entry.Object, myTeam, true);
            }

            // The bomb is drawn after the players, and then the site icons are raised to the top
            // of their parents.
            DrawWorldBombMarker(myTeam);
            BringBombSiteMarkersToFront();

            _markerPool.EndIteration();
            UpdateTeamPingMarkers();
        }

        /// <summary>
        /// Runs every frame after calibration. Sources are re-scanned when the game mode changes or
        /// a second has passed, then each overlay's mini and full visuals are shown, hidden and
        /// placed.
        /// </summary>
        private void UpdateRadarZoneOverlays()
        {
            GameManager gm = GameManager.instance;
            bool bombMode = gm != null && gm.IsBombGameModeActive();
            bool tdmMode = gm != null && gm.IsTdmGameMode();
            if (!_hasZoneOverlayMode || bombMode != _lastZoneOverlayBombMode || tdmMode != _lastZoneOverlayTdmMode || Time.unscaledTime >= _nextZoneOverlayRefreshAt)
            {
                RefreshRadarZoneOverlaySources(bombMode, tdmMode);
                _lastZoneOverlayBombMode = bombMode;
                _lastZoneOverlayTdmMode = tdmMode;
                _hasZoneOverlayMode = true;
                _nextZoneOverlayRefreshAt = Time.unscaledTime + 1f;
            }

            foreach (RadarZoneOverlay overlay in _zoneOverlays.Values)
            {
                // An overlay is visible only while its source component is active and the current
                // mode matches its type: bomb zones in bomb mode, team spawn zones in TDM.
                bool activeSource = overlay.Source is BombZone bombZone && bombZone.isActiveAndEnabled
                    || overlay.Source is BmTeamSpawnZone teamZone && teamZone.isActiveAndEnabled;
                bool sourceVisible = activeSource
                    && (bombMode && overlay.Source is BombZone || tdmMode && overlay.Source is BmTeamSpawnZone);
                UpdateRadarZoneOverlayVisual(overlay, sourceVisible, false);
                UpdateRadarZoneOverlayVisual(overlay, sourceVisible, true);
            }
        }

        /// <summary>
        /// Mark and sweep: every existing ID starts as stale, each source found removes its ID, and
        /// leftovers are destroyed. A leftover whose source still exists and still matches the mode
        /// is kept, even if it is inactive at the moment.
        /// </summary>
        private void RefreshRadarZoneOverlaySources(bool bombMode, bool tdmMode)
        {
            _staleZoneOverlayIds.Clear();
            foreach (int id in _zoneOverlays.Keys)
            {
                _staleZoneOverlayIds.Add(id);
            }

            if (bombMode)
            {
                BombZone[] bombZones = FindObjectsByType<BombZone>(FindObjectsSortMode.None);
                for (int i = 0; i < bombZones.Length; i++)
                {
                    BombZone zone = bombZones[i];
                    if (zone == null || !zone.isActiveAndEnabled)
                    {
                        continue;
                    }

                    // Site A is tinted orange and every other zone type blue.
                    Color siteColor = zone.zoneType == BombZone.ZoneType.A
                        ? new Color(1f, 0.53f, 0.2f, 1f)
                        : new Color(0.3f, 0.58f, 1f, 1f);
                    AddRadarZoneOverlaySource(zone, zone.zoneType == BombZone.ZoneType.A ? "A" : "B", siteColor);
                }
            }

            if (tdmMode)
            {
                BmTeamSpawnZone[] spawnZones = FindObjectsByType<BmTeamSpawnZone>(FindObjectsSortMode.None);
                for (int i = 0; i < spawnZones.Length; i++)
                {
                    BmTeamSpawnZone zone = spawnZones[i];
                    if (zone == null || !zone.isActiveAndEnabled)
                    {
                        continue;
                    }

                    bool isRedTeam = zone.team == BmTeamSpawnZone.SpawnTeam.Red;
                    Color zoneColor = isRedTeam
                        ? new Color(1f, 0.35f, 0.3f, 1f)
                        : new Color(0.3f, 0.58f, 1f, 1f);
                    AddRadarZoneOverlaySource(zone, isRedTeam ? "RED" : "BLUE", zoneColor);
                }
            }

            for (int i = 0; i < _staleZoneOverlayIds.Count; i++)
            {
                int id = _staleZoneOverlayIds[i];
                if (!_zoneOverlays.TryGetValue(id, out RadarZoneOverlay overlay))
                {
                    continue;
                }

                if (overlay.Source != null &&
                    (bombMode && overlay.Source is BombZone || tdmMode && overlay.Source is BmTeamSpawnZone))
                {
                    continue;
                }

                DestroyRadarZoneOverlay(overlay);
                _zoneOverlays.Remove(id);
            }
        }

        /// <summary>
        /// Creates or refreshes the overlay for one source. Visuals are built only when the entry
        /// is first added, so a view whose transform was null at that moment gets no visual for
        /// this entry later.
        /// </summary>
        private void AddRadarZoneOverlaySource(Component source, string label, Color color)
        {
            int id = source.GetInstanceID();
            _staleZoneOverlayIds.Remove(id);
            if (!_zoneOverlays.TryGetValue(id, out RadarZoneOverlay overlay))
            {
                overlay = new RadarZoneOverlay { Source = source };
                if (_miniMapTransform != null)
                {
                    CreateRadarZoneOverlayVisual(_miniMapTransform, label, color, out overlay.MiniRect, out overlay.MiniImage);
                }

                if (_fullMapTransform != null)
                {
                    CreateRadarZoneOverlayVisual(_fullMapTransform, label, color, out overlay.FullRect, out overlay.FullImage);
                }

                _zoneOverlays.Add(id, overlay);
            }

            overlay.Source = source;
            SetRadarZoneOverlayStyle(overlay.MiniImage, color);
            SetRadarZoneOverlayStyle(overlay.FullImage, color);

            if (source is BombZone bombZone)
            {
                Sprite siteSprite = bombZone.zoneType == BombZone.ZoneType.A
                    ? BombSiteAMarkerSprite
                    : BombSiteBMarkerSprite;
                // Without a site sprite, no site icon is made; the tinted rectangle still exists.
                if (siteSprite == null)
                {
                    return;
                }

                // The minimap site icon lives in the minimap's parent, which does not rotate, so
                // it stays upright; GetMinimapBombSiteMarkerPosition rotates its position instead.
                RectTransform miniSiteParent = _miniMapTransform != null
                    ? _miniMapTransform.parent as RectTransform ?? _miniMapTransform
                    : null;
                if (miniSiteParent != null && overlay.MiniSiteMarkerImage == null)
                {
                    CreateBombSiteMarkerVisual(miniSiteParent, label, siteSprite, out overlay.MiniSiteMarkerRect, out overlay.MiniSiteMarkerImage);
                }
                if (_fullMapTransform != null && overlay.FullSiteMarkerImage == null)
                {
                    CreateBombSiteMarkerVisual(_fullMapTransform, label, siteSprite, out overlay.FullSiteMarkerRect, out overlay.FullSiteMarkerImage);
                }
            }
        }

        /// <summary>
        /// Builds a tinted, outlined rectangle as the first child, so it draws beneath markers; its
        /// size is set on the next visual update.
        /// </summary>
        private static void CreateRadarZoneOverlayVisual(RectTransform parent, string objectName, Color color,
            out RectTransform rect, out Image image)
        {
            var go = new GameObject("RadarZone_" + objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            rect.SetAsFirstSibling();
            image = go.GetComponent<Image>();
            image.raycastTarget = false;
            Outline outline = go.AddComponent<Outline>();
            outline.effectDistance = new Vector2(1f, 1f);
            SetRadarZoneOverlayStyle(image, color);
        }

        /// <summary>
        /// Site icons are non-maskable, so a minimap icon pinned to the rim still shows outside the
        /// Mask.
        /// </summary>
        private static void CreateBombSiteMarkerVisual(RectTransform parent, string label, Sprite sprite,
            out RectTransform rect, out Image image)
        {
            var go = new GameObject("RadarBombSite_" + label, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(MiniBombSiteMarkerSize, MiniBombSiteMarkerSize);
            rect.SetAsLastSibling();
            image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = Color.white;
            image.preserveAspect = true;
            image.maskable = false;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Fill at 0.2 alpha and outline at 0.9 alpha of the zone colour.
        /// </summary>
        private static void SetRadarZoneOverlayStyle(Image image, Color color)
        {
            if (image != null)
            {
                image.color = new Color(color.r, color.g, color.b, 0.2f);
                Outline outline = image.GetComponent<Outline>();
                if (outline != null)
                {
                    outline.effectColor = new Color(color.r, color.g, color.b, 0.9f);
                }
            }
        }

        /// <summary>
        /// Shows one view of an overlay only when the source is visible and that view is the
        /// current mode, then fits the rectangle to the zone's rotated footprint.
        /// </summary>
        private void UpdateRadarZoneOverlayVisual(RadarZoneOverlay overlay, bool visible, bool fullMap)
        {
            RectTransform rect = fullMap ? overlay.FullRect : overlay.MiniRect;
            Image image = fullMap ? overlay.FullImage : overlay.MiniImage;
            RectTransform siteMarkerRect = fullMap ? overlay.FullSiteMarkerRect : overlay.MiniSiteMarkerRect;
            bool active = visible && isFullMapMode == fullMap;

            if (siteMarkerRect != null)
            {
                bool siteMarkerActive = active && overlay.Source is BombZone;
                if (siteMarkerRect.gameObject.activeSelf != siteMarkerActive)
                {
                    siteMarkerRect.gameObject.SetActive(siteMarkerActive);
                }
            }

            if (rect == null || image == null)
            {
                return;
            }

            GameObject visualObject = image.gameObject;
            if (visualObject.activeSelf != active)
            {
                visualObject.SetActive(active);
            }

            if (!active || overlay.Source == null)
            {
                return;
            }

            Vector3 worldCenter;
            Quaternion worldRotation;
            Vector3 worldSize;
            BombZone bombZone = overlay.Source as BombZone;
            if (bombZone != null)
            {
                worldCenter = bombZone.Center;
                worldRotation = bombZone.transform.rotation;
                worldSize = bombZone.EffectiveZoneSize;
            }
            else
            {
                BmTeamSpawnZone spawnZone = overlay.Source as BmTeamSpawnZone;
                if (spawnZone == null)
                {
                    return;
                }

                worldCenter = spawnZone.transform.position;
                worldRotation = spawnZone.transform.rotation;
                worldSize = spawnZone.EffectiveZoneSize;
            }

            // Size and angle come from projecting the centre and two half-extent points. A 10 × 6
            // m zone at about 4.89 px/m becomes roughly 48.9 × 29.4 px, with 8 px as the minimum,
            // rotated to the angle of the projected right axis.
            Vector2 centerMap = GetZoneOverlayMapPosition(worldCenter, fullMap);
            Vector3 localRight = worldRotation * (Vector3.right * (worldSize.x * 0.5f));
            Vector3 localForward = worldRotation * (Vector3.forward * (worldSize.z * 0.5f));
            Vector2 rightMap = GetZoneOverlayMapPosition(worldCenter + localRight, fullMap);
            Vector2 forwardMap = GetZoneOverlayMapPosition(worldCenter + localForward, fullMap);
            Vector2 rightDelta = rightMap - centerMap;
            Vector2 forwardDelta = forwardMap - centerMap;

            rect.anchoredPosition = centerMap;
            rect.sizeDelta = new Vector2(Mathf.Max(8f, rightDelta.magnitude * 2f), Mathf.Max(8f, forwardDelta.magnitude * 2f));
            rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(rightDelta.y, rightDelta.x) * Mathf.Rad2Deg);

            if (siteMarkerRect != null && overlay.Source is BombZone)
            {
                // On the full map the icon sits at the zone centre; on the minimap it is clamped
                // to the radar circle because its parent does not rotate.
                siteMarkerRect.anchoredPosition = fullMap
                    ? centerMap
                    : GetMinimapBombSiteMarkerPosition(worldCenter);
                siteMarkerRect.sizeDelta = Vector2.one * (fullMap ? FullBombSiteMarkerSize : MiniBombSiteMarkerSize);
                siteMarkerRect.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// The position is relative to the viewer, clamped to the radar radius and rotated by the
        /// minimap's own rotation, because the icon lives in the unrotated parent whose centre
        /// coincides with the viewer. A zone 200 px away with a 135 px radius is pinned at 135 px.
        /// </summary>
        private Vector2 GetMinimapBombSiteMarkerPosition(Vector3 worldPosition)
        {
            Vector2 zonePosition = MapWorldToMapUI(worldPosition) - _localPlayerMapUIPos;
            float markerPadding = Mathf.Max(0f, _radarRadius);
            if (zonePosition.sqrMagnitude > markerPadding * markerPadding && zonePosition.sqrMagnitude > 0.001f)
            {
                zonePosition = zonePosition.normalized * markerPadding;
            }

            Vector3 rotated = _miniMapTransform.localRotation * new Vector3(zonePosition.x, zonePosition.y, 0f);
            return new Vector2(rotated.x, rotated.y);
        }

        /// <summary>
        /// Only active icons of the current view are moved to last sibling, so they draw above
        /// markers created in this pass.
        /// </summary>
        private void BringBombSiteMarkersToFront()
        {
            foreach (RadarZoneOverlay overlay in _zoneOverlays.Values)
            {
                RectTransform siteMarkerRect = isFullMapMode ? overlay.FullSiteMarkerRect : overlay.MiniSiteMarkerRect;
                if (siteMarkerRect != null && siteMarkerRect.gameObject.activeSelf)
                {
                    siteMarkerRect.SetAsLastSibling();
                }
            }
        }

        private Vector2 GetZoneOverlayMapPosition(Vector3 worldPosition, bool fullMap)
        {
            return fullMap
                ? MapWorldToFullRadar(worldPosition)
                : MapWorldToMapUI(worldPosition);
        }

        /// <summary>
        /// Destroys every visual an overlay owns; callers remove the dictionary entry themselves.
        /// </summary>
        private static void DestroyRadarZoneOverlay(RadarZoneOverlay overlay)
        {
            if (overlay.MiniRect != null)
            {
                Destroy(overlay.MiniRect.gameObject);
            }
            if (overlay.FullRect != null)
            {
                Destroy(overlay.FullRect.gameObject);
            }
            if (overlay.MiniSiteMarkerRect != null)
            {
                Destroy(overlay.MiniSiteMarkerRect.gameObject);
            }
            if (overlay.FullSiteMarkerRect != null)
            {
                Destroy(overlay.FullSiteMarkerRect.gameObject);
            }
        }

        /// <summary>
        /// Draws a cone for each living teammate on the full map, skipped for spectators, then
        /// destroys cones for players not drawn in this pass. A teammate without PlayerStats is
        /// treated as alive.
        /// </summary>
        private void DrawFullMapTeamVisionCones(MultiplayerPlayer[] players, MultiplayerPlayer localPlayer, MultiplayerTeams.Team myTeam)
        {
            if (!isFullMapMode || _fullMapTransform == null || myTeam == MultiplayerTeams.Team.spectators)
            {
                return;
            }

            Sprite coneSprite = EnsureTeamVisionConeSprite();
            if (coneSprite == null)
            {
                return;
            }

            _teamVisionConeIdsInUse.Clear();
            if (players != null)
            {
                for (int i = 0; i < players.Length; i++)
                {
                    MultiplayerPlayer teammate = players[i];
                    if (teammate == null || teammate.IsLocal || teammate.ID == localPlayer.ID)
                    {
                        continue;
                    }

                    if (TeamExtensions.GetTeam(teammate) != myTeam)
                    {
                        continue;
                    }

                    GameObject teammateObj = ResolveRadarPlayerObject(teammate);
                    if (teammateObj == null)
                    {
                        continue;
                    }

                    PlayerStats stats = teammateObj.GetComponent<PlayerStats>();
                    if (stats == null)
                    {
                        stats = teammateObj.GetComponentInChildren<PlayerStats>();
                    }

                    if (stats != null && (!stats.isAlive || stats.PlayerHealth <= 0))
                    {
                        continue;
                    }

                    Vector3 worldPosition = GetSmoothedRadarWorldPos(teammate.ID, GetPlayerRadarWorldPosition(teammateObj));
                    DrawTeamVisionCone(teammate.ID, teammateObj, worldPosition, GetPlayerRadarFacingYaw(teammateObj), myTeam, coneSprite);
                }
            }

            _teamVisionConeIdsScratch.Clear();
            foreach (KeyValuePair<int, Image> cone in _teamVisionConeImages)
            {
                if (!_teamVisionConeIdsInUse.Contains(cone.Key))
                {
                    _teamVisionConeIdsScratch.Add(cone.Key);
                }
            }

            for (int i = 0; i < _teamVisionConeIdsScratch.Count; i++)
            {
                int playerId = _teamVisionConeIdsScratch[i];
                Image cone = _teamVisionConeImages[playerId];
                if (cone != null)
                {
                    Destroy(cone.gameObject);
                }

                _teamVisionConeImages.Remove(playerId);
                _teamVisionConePlayerObjects.Remove(playerId);
            }
        }

        /// <summary>
        /// Creates the cone image once per player as the first child of the full map, so it sits
        /// under markers, then updates its object, transform and team colour.
        /// </summary>
        private void DrawTeamVisionCone(int playerId, GameObject playerObject, Vector3 worldPosition, float facingYaw, MultiplayerTeams.Team team, Sprite coneSprite)
        {
            if (!_teamVisionConeImages.TryGetValue(playerId, out Image cone) || cone == null)
            {
                GameObject coneObject = new GameObject("TeamVisionCone", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                coneObject.transform.SetParent(_fullMapTransform, false);

                cone = coneObject.GetComponent<Image>();
                cone.sprite = coneSprite;
                cone.raycastTarget = false;

                RectTransform rect = cone.rectTransform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.SetAsFirstSibling();
                _teamVisionConeImages[playerId] = cone;
            }

            _teamVisionConePlayerObjects[playerId] = playerObject;
            _teamVisionConeIdsInUse.Add(playerId);
            UpdateTeamVisionConeTransform(cone, worldPosition, facingYaw);

            Color coneColor = team == MultiplayerTeams.Team.red ? RedTeamColor : BlueTeamColor;
            coneColor.a = fullMapVisionConeAlpha;
            cone.color = coneColor;
        }

        /// <summary>
        /// The cone's size is its world diameter scaled by panel size over WorldCover: range 25 on
        /// a 900 px panel with a 110 m cover gives 50 × 900 / 110 ≈ 409 px. It is rotated by the
        /// negative map yaw, like the local marker.
        /// </summary>
        private void UpdateTeamVisionConeTransform(Image cone, Vector3 worldPosition, float facingYaw)
        {
            if (cone == null || _fullMapTransform == null)
            {
                return;
            }

            RectTransform coneRect = cone.rectTransform;
            Vector2 fullSize = _fullMapTransform.rect.size;
            float visibleWorldSide = Mathf.Max(0.001f, projection.WorldCover);
            float visibleDiameterWorld = Mathf.Max(0f, fullMapVisionConeRange) * 2f;
            coneRect.sizeDelta = new Vector2(
                visibleDiameterWorld * fullSize.x / visibleWorldSide,
                visibleDiameterWorld * fullSize.y / visibleWorldSide);
            coneRect.anchoredPosition = MapWorldToFullRadar(worldPosition);
            coneRect.localRotation = Quaternion.Euler(0f, 0f, -GetMapMarkerRotationZ(facingYaw));
        }

        /// <summary>
        /// Builds a 128 px white fan with alpha. Angles are measured from +y, so the fan points up
        /// before rotation; the edge feathers over 1.5 degrees and the rim over about one pixel.
        /// With a 75-degree cone, a pixel at 36.75° gets (37.5 − 36.75) / 1.5 = 0.5 alpha.
        /// </summary>
        private Sprite EnsureTeamVisionConeSprite()
        {
            if (_teamVisionConeSprite != null)
            {
                return _teamVisionConeSprite;
            }

            const int size = 128;
            float halfAngle = Mathf.Clamp(fullMapVisionConeAngle, 1f, 179f) * 0.5f;
            Color32[] pixels = new Color32[size * size];
            for (int j = 0; j < size; j++)
            {
                for (int k = 0; k < size; k++)
                {
                    float x = ((k + 0.5f) / size) * 2f - 1f;
                    float y = ((j + 0.5f) / size) * 2f - 1f;
                    float radius = Mathf.Sqrt(x * x + y * y);
                    float angle = Mathf.Abs(Mathf.Atan2(x, y) * Mathf.Rad2Deg);

                    // One pixel feathering on both the fan edge and outer circle.
                    float angularAlpha = Mathf.Clamp01((halfAngle - angle) / 1.5f);
                    float radialAlpha = Mathf.Clamp01((1f - radius) * (size * 0.5f));
                    byte alpha = (byte)(255 * Mathf.Min(angularAlpha, radialAlpha));
                    pixels[j * size + k] = new Color32(255, 255, 255, alpha);
                }
            }

            _teamVisionConeTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "RadarTeamVisionCone"
            };
            _teamVisionConeTexture.filterMode = FilterMode.Bilinear;
            _teamVisionConeTexture.wrapMode = TextureWrapMode.Clamp;
            _teamVisionConeTexture.SetPixels32(pixels);
            _teamVisionConeTexture.Apply(false, true);
            _teamVisionConeSprite = Sprite.Create(
                _teamVisionConeTexture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                100f);
            return _teamVisionConeSprite;
        }

        /// <summary>
        /// Decides whether and how to draw one player. Dead players fade out; living enemies need
        /// the viewer's LOS, a fresh ally sighting or an unexpired lost marker. It then places the
        /// pooled image, clamped on the minimap, and chooses its sprite, rotation, colour and
        /// alpha.
        /// </summary>
        private void DrawMarker(MultiplayerPlayer player, GameObject playerObj, MultiplayerTeams.Team myTeam, bool isEnemy)
        {
            Vector3 actualWorldPos = GetPlayerRadarWorldPosition(playerObj);
            // Must run even when outside circle so enter/exit hysteresis state is consistent.
            Vector3 worldPos = GetSmoothedRadarWorldPos(player.ID, actualWorldPos);
            bool isDead = false;
            
            PlayerStats stats = playerObj.GetComponent<PlayerStats>();
            if (stats == null) stats = playerObj.GetComponentInChildren<PlayerStats>();
            if (stats != null)
            {
                // A player counts as dead when PlayerStats reports not alive or no health; without
                // PlayerStats the player is treated as alive.
                if (!stats.isAlive || stats.PlayerHealth <= 0) isDead = true;
            }

            // Seeing the player alive clears the death state, so the next death starts a new fade.
            if (!isDead)
            {
                _deadPlayersTimer.Remove(player.ID);
                _expiredDeadMarkerIds.Remove(player.ID);
            }

            bool hasRecentAllySighting = isEnemy && !isDead && allySeenEnemyTimer.ContainsKey(player.ID);
            bool hasAllySightingPosition = hasRecentAllySighting;

            // Teammates and dead players skip the LOS check; living enemies are hidden behind cover.
            bool localSeesEnemy = !isEnemy || isDead || CanLocalSeeEnemyOnRadar(playerObj);

            if (isEnemy && !isDead)
            {
                // The reported ally position replaces the smoothed position only when the viewer
                // cannot see the enemy directly.
                bool rawAllySpot = hasRecentAllySighting && !localSeesEnemy;
                if (rawAllySpot && hasAllySightingPosition && _lastAllySpottedPositions.TryGetValue(player.ID, out Vector3 allyPos))
                {
                    worldPos = allyPos;
                }

                UpdateEnemyVisibilityState(player, localSeesEnemy, worldPos, rawAllySpot);
            }

            bool drawingLost = false;
            PlayerRadarMetadata lostData = default;
            // A lost marker is drawn at its frozen position while the enemy is in lost mode and
            // has no fresh sighting. Lost at t = 10 with a 3 s timeout, it is still drawn at t =
            // 12.5 and removed after t = 13.
            if (isEnemy && !isDead && IsEnemyInLostMode(player.ID)
                && _lostEnemyMarkers.TryGetValue(player.ID, out lostData)
                && !hasRecentAllySighting)
            {
                if (Time.time - lostData.Time > Mathf.Max(0.1f, BallonTimeout))
                {
                    drawingLost = false;
                    _lostEnemyMarkers.Remove(player.ID);
                    _enemyVisStates.Remove(player.ID);
                }
                else
                {
                    worldPos = lostData.Position;
                    drawingLost = true;
                }
            }

            Vector2 relToPlayerProbe = MapWorldToMapUI(worldPos) - _localPlayerMapUIPos;
            bool outsideCircleProbe = !isFullMapMode && relToPlayerProbe.sqrMagnitude > (_radarRadius * _radarRadius);

            if (isEnemy && !isDead && outsideCircleProbe && !localSeesEnemy && hasRecentAllySighting && !hasAllySightingPosition)
            {
                _markerPool.Remove(player.ID);
                return;
            }

            // A lost marker that falls beyond the minimap circle is removed rather than pinned to
            // the rim.
            if (isEnemy && drawingLost && outsideCircleProbe)
            {
                _markerPool.Remove(player.ID);
                _markerPool.Remove(LostEnemyMarkerId(player.ID));
                return;
            }

            // LOS/hysteresis: hide hard-blocked enemies (ally intel is shown separately above).
            if (isEnemy && !isDead)
            {
                MultiplayerPlayer localRadarPlayer = MultiplayerNetwork.player;
                // Sightings are broadcast only by a living local player who is not spectating.
                if (localSeesEnemy && _spectatorFollowTarget == null && !isLocalPlayerDead && localRadarPlayer != null)
                {
                    TryBroadcastEnemySpottedToAllies(player.ID, localRadarPlayer.ID, actualWorldPos);
                }

                // With no LOS, no ally sighting and no lost marker, a living enemy disappears from
                // the radar.
                if (!localSeesEnemy && !hasRecentAllySighting && !drawingLost)
                {
                    _markerPool.Remove(player.ID);
                    return;
                }

                // Live information replaces any lost marker for this enemy.
                if (!drawingLost)
                {
                    _lostEnemyMarkers.Remove(player.ID);
                    _markerPool.Remove(LostEnemyMarkerId(player.ID));
                }
            }
            else if (isEnemy)
            {
                // Dead enemy — clear tracking state
                allySeenEnemyTimer.Remove(player.ID);
                // A dead enemy's sightings, visibility state, smoothing and lost marker are all
                // cleared, so a respawn starts fresh.
                _lastAllySpottedPositions.Remove(player.ID);
                _enemyVisStates.Remove(player.ID);
                _smoothedRadarWorldPos.Remove(player.ID);
                _lostEnemyMarkers.Remove(player.ID);
                _markerPool.Remove(LostEnemyMarkerId(player.ID));
            }

            // Once the fade has finished, the dead marker stays hidden until the player is seen
            // alive again.
            if (isDead && _expiredDeadMarkerIds.Contains(player.ID))
            {
                _markerPool.Remove(player.ID);
                return;
            }

            UnityEngine.UI.Image imgMarker = _markerPool.GetOrCreate(player.ID);
            if (imgMarker == null)
            {
                Debug.LogError($"[Radar_new] ❌ Failed to create marker for player {player.ID}!");
            }
            else
            {
                RectTransform rtMarker = imgMarker.GetComponent<RectTransform>();
                // World markers are parented to the rotating minimap, or to the full map, so they
                // turn with the map.
                RectTransform parentRect = isFullMapMode && _fullMapTransform != null ? _fullMapTransform : _miniMapTransform;
                if (rtMarker.parent != parentRect)
                {
                    rtMarker.SetParent(parentRect, false);
                }

                // Keep the marker centered on its anchor.
                Vector2 centeredAnchor = new Vector2(0.5f, 0.5f);
                if (rtMarker.anchorMin != centeredAnchor ||
                    rtMarker.anchorMax != centeredAnchor ||
                    rtMarker.pivot != centeredAnchor)
                {
                    rtMarker.anchorMin = rtMarker.anchorMax = rtMarker.pivot = centeredAnchor;
                }

                Vector2 pos = MapWorldToMapUI(worldPos);
                Vector2 relativeToPlayerRaw = pos - _localPlayerMapUIPos;
                // Dead and lost markers never count as outside, so they are not turned into
                // direction arrows.
                bool outsideCircle = !isFullMapMode && !isDead && !drawingLost && (!isEnemy || localSeesEnemy || hasAllySightingPosition)
                    && relativeToPlayerRaw.sqrMagnitude > _radarRadius * _radarRadius;
                // On the minimap this clamps the position to the radar radius; on the full map it
                // uses panel coordinates.
                Vector2 pos2 = MapWorldToLocalRadar(worldPos);
                rtMarker.anchoredPosition = pos2;

                float worldFacingYaw = GetPlayerRadarFacingYaw(playerObj);
                // On both maps a marker takes its negated facing in the map frame, the same as
                // the local marker and the vision cones; the minimap's own rotation turns it.
                float zRot = -GetMapMarkerRotationZ(worldFacingYaw);
                rtMarker.localRotation = Quaternion.Euler(0f, 0f, zRot);

                Color c = Color.white;
                Sprite markerSprite = PlayerMarkerSprite;
                bool isBombCarrier = IsBombCarrier(player, playerObj);

                if (isDead)
                {
                    markerSprite = DeadPlayerMarkerSprite ?? AllyMarkerSprite ?? PlayerMarkerSprite ?? EnemyMarkerSprite;
                    c = isEnemy
                        ? EnemyColor
                        : (TeamExtensions.GetTeam(player) == MultiplayerTeams.Team.red
                            ? RedTeamColor
                            : BlueTeamColor);
                }
                else if (isEnemy)
                {
                    c = EnemyColor;
                    markerSprite = EnemyMarkerSprite != null ? EnemyMarkerSprite : PlayerMarkerSprite;
                }
                else
                {
                    // Bot teammates are tinted towards the shared ally bot color so they
                    // stand apart from real players, who keep their plain team color.
                    if (IsServerBotPlayer(player) || IsClientBotPlayer(player))
                    {
                        Color allyBase = TeamExtensions.GetTeam(player) == MultiplayerTeams.Team.red
                            ? RedTeamColor
                            : BlueTeamColor;
                        // Example for a red bot: (1, 0.6745, 0.3529) blended 45% toward (0.75, 1,
                        // 0.82) gives about (0.89, 0.82, 0.56).
                        c = Color.Lerp(allyBase, BotAllyMarkerColor, 0.45f);
                    }
                    else
                    {
                        c = TeamExtensions.GetTeam(player) == MultiplayerTeams.Team.red
                            ? RedTeamColor
                            : BlueTeamColor;
                    }
                    markerSprite = AllyMarkerSprite ?? PlayerMarkerSprite;
                }

                // Lost markers use EnemyColor with alpha 1 − age / LostEnemyFadeOutTime, never
                // below 0.01, and are drawn unrotated.
                if (drawingLost)
                {
                    markerSprite = LostEnemyMarkerSprite != null
                        ? LostEnemyMarkerSprite
                        : EnemyMarkerSprite;
                    float age = Time.time - lostData.Time;
                    float fadeT = Mathf.Clamp01(age / Mathf.Max(0.1f, LostEnemyFadeOutTime));
                    float alpha = Mathf.Clamp01(1f - fadeT);
                    c = new Color(EnemyColor.r, EnemyColor.g, EnemyColor.b, Mathf.Max(0.01f, alpha));
                    rtMarker.localRotation = Quaternion.identity;
                }

                if (!isDead && !drawingLost && isBombCarrier)
                {
                    markerSprite = ResolveBombCarrierMarkerSprite() ?? markerSprite;
                }

                // The arrow is rotated from up toward the player's offset in the minimap's frame;
                // the minimap's own rotation then turns it with the map.
                if (outsideCircle && AllyDirectionMarkerSprite != null)
                {
                    markerSprite = AllyDirectionMarkerSprite;
                    Vector2 worldFwd = relativeToPlayerRaw.sqrMagnitude > 0.001f ? relativeToPlayerRaw : Vector2.up;
                    rtMarker.localRotation = worldFwd.sqrMagnitude > 0.001f
                        ? Quaternion.FromToRotation(Vector3.up, new Vector3(worldFwd.x, worldFwd.y, 0f))
                        : Quaternion.identity;
                }

                // With a fade time of 2 s, the marker has alpha 0.75 after 0.5 s; from 2 s on it
                // is removed and the ID is marked as expired.
                if (isDead)
                {
                    if (!_deadPlayersTimer.TryGetValue(player.ID, out float deathStartTime))
                    {
                        deathStartTime = Time.time;
                        _deadPlayersTimer[player.ID] = deathStartTime;
                    }

                    float deadDuration = Time.time - deathStartTime;
                    float fadeT = Mathf.Clamp01(deadDuration / Mathf.Max(0.1f, DeadPlayerFadeOutTime));
                    float alpha = Mathf.Clamp01(1f - fadeT);
                    c.a = Mathf.Max(0.01f, alpha);

                    if (deadDuration >= DeadPlayerFadeOutTime)
                    {
                        _deadPlayersTimer.Remove(player.ID);
                        _expiredDeadMarkerIds.Add(player.ID);
                        _markerPool.Remove(player.ID);
                        return;
                    }
                }

                // A missing sprite disables the image and keeps its pool entry, instead of
                // removing it.
                if (markerSprite == null)
                {
                    imgMarker.enabled = false;
                    return;
                }

                if (!imgMarker.enabled)
                {
                    imgMarker.enabled = true;
                }

                if (imgMarker.sprite != markerSprite)
                {
                    imgMarker.sprite = markerSprite;
                }

                if (!imgMarker.preserveAspect)
                {
                    imgMarker.preserveAspect = true;
                }

                // Raycast ham bosib qo'ymasin (radar UX / minimap overlay).
                if (imgMarker.raycastTarget)
                {
                    imgMarker.raycastTarget = false;
                }

                ApplySquareMarkerSize(rtMarker, 1f);

                if (imgMarker.color != c)
                {
                    imgMarker.color = c;
                }
            }
        }

        /// <summary>
        /// True only in bomb mode before the plant, when BombManager names this player as the
        /// bomber or the player's movement controller reports hasBomb.
        /// </summary>
        private bool IsBombCarrier(MultiplayerPlayer player, GameObject playerObj)
        {
            if (player == null || playerObj == null)
            {
                return false;
            }

            GameManager gm = GameManager.instance;
            if (gm == null || !gm.IsBombGameModeActive())
            {
                return false;
            }

            if (gm.IsBombPlanted)
            {
                return false;
            }

            BombManager bomb = BombManager.Instance;
            if (bomb != null && bomb.IsBomberPlayer(player))
            {
                return true;
            }

            PlayerMovementController movement = playerObj.GetComponent<PlayerMovementController>()
                ?? playerObj.GetComponentInChildren<PlayerMovementController>();
            return movement != null && movement.hasBomb;
        }

        /// <summary>
        /// Draws each stored lost position under its LostEnemyMarkerId in pure red, fading with
        /// age. Expired IDs are collected during the loop and removed afterwards, because the
        /// dictionary cannot change while it is being enumerated.
        /// </summary>
        private void DrawLostEnemyMarkers()
        {
            if (_lostEnemyMarkers.Count == 0)
            {
                return;
            }

            float lostMarkerLifetime = Mathf.Max(0.1f, BallonTimeout);
            float lostFadeTime = Mathf.Max(0.1f, LostEnemyFadeOutTime);

            _expiredLostEnemyMarkersScratch.Clear();
            foreach (KeyValuePair<int, PlayerRadarMetadata> kvp in _lostEnemyMarkers)
            {
                int playerId = kvp.Key;
                PlayerRadarMetadata data = kvp.Value;
                float age = Time.time - data.Time;
                if (age > lostMarkerLifetime)
                {
                    _expiredLostEnemyMarkersScratch.Add(playerId);
                    _markerPool.Remove(LostEnemyMarkerId(playerId));
                    continue;
                }

                Image imgMarker = _markerPool.GetOrCreate(LostEnemyMarkerId(playerId));
                if (imgMarker == null)
                {
                    continue;
                }

                RectTransform rtMarker = imgMarker.GetComponent<RectTransform>();
                RectTransform parentRect = isFullMapMode && _fullMapTransform != null ? _fullMapTransform : _miniMapTransform;
                if (rtMarker.parent != parentRect)
                {
                    rtMarker.SetParent(parentRect, false);
                }

                Vector2 centeredAnchor = new Vector2(0.5f, 0.5f);
                if (rtMarker.anchorMin != centeredAnchor ||
                    rtMarker.anchorMax != centeredAnchor ||
                    rtMarker.pivot != centeredAnchor)
                {
                    rtMarker.anchorMin = rtMarker.anchorMax = rtMarker.pivot = centeredAnchor;
                }

                Vector2 radarPos = MapWorldToLocalRadar(data.Position);
                rtMarker.anchoredPosition = radarPos;

                Sprite fallbackSprite = LostEnemyMarkerSprite != null
                    ? LostEnemyMarkerSprite
                    : EnemyMarkerSprite;
                if (imgMarker.sprite != fallbackSprite)
                {
                    imgMarker.sprite = fallbackSprite;
                }

                if (!imgMarker.preserveAspect)
                {
                    imgMarker.preserveAspect = true;
                }

                if (imgMarker.raycastTarget)
                {
                    imgMarker.raycastTarget = false;
                }

                ApplySquareMarkerSize(rtMarker, 0.92f);

                float deadDuration = age;
                float fadeT = Mathf.Clamp01(deadDuration / lostFadeTime);
                float alpha = Mathf.Clamp01(1f - fadeT);
                Color lostColor = new Color(1f, 0f, 0f, Mathf.Max(0.01f, alpha));

                if (imgMarker.color != lostColor)
                {
                    imgMarker.color = lostColor;
                }

                if (rtMarker.localRotation != Quaternion.identity)
                {
                    rtMarker.localRotation = Quaternion.identity;
                }
            }

            for (int i = 0; i < _expiredLostEnemyMarkersScratch.Count; i++)
            {
                _lostEnemyMarkers.Remove(_expiredLostEnemyMarkersScratch[i]);
            }
        }

        /// <summary>
        /// Exponential smoothing toward the target; the first call for an ID returns the target
        /// unchanged. At speed 28 and dt 0.033, t = 1 − e^(−0.924) ≈ 0.6. The step uses the current
        /// frame's Time.deltaTime, not the time since this ID was last smoothed.
        /// </summary>
        private Vector3 GetSmoothedRadarWorldPos(int playerId, Vector3 target)
        {
            if (!_smoothedRadarWorldPos.TryGetValue(playerId, out Vector3 smooth))
            {
                smooth = target;
            }

            // Fixed exponential smoothing (frame-rate independent).
            float lerpT = 1f - Mathf.Exp(-remoteMarkerSmoothSpeed * Time.deltaTime);
            smooth = Vector3.Lerp(smooth, target, lerpT);
            _smoothedRadarWorldPos[playerId] = smooth;
            return smooth;
        }

        /// <summary>
        /// The local marker is sized without the min/max clamp, so it can be larger than
        /// MaxMarkerSizePx.
        /// </summary>
        private void ApplyLocalPlayerBallonSize()
        {
            if (ThisBallonImage == null)
            {
                return;
            }

            float side = ResolveLocalBallonSide();
            ApplyMarkerSize(ThisBallonImage.rectTransform, ThisBallonImage, side, clampToMarkerLimits: false);
        }

        /// <summary>
        /// Fits the marker's longer axis to the side and keeps the sprite's aspect: a 64 × 32
        /// sprite with side 16 becomes 16 × 8. Scale is reset to one.
        /// </summary>
        private void ApplyMarkerSize(RectTransform markerRect, Image markerImage, float baseSide,
            bool clampToMarkerLimits = true)
        {
            if (markerRect == null)
            {
                return;
            }

            float side = baseSide;
            if (clampToMarkerLimits)
            {
                side = Mathf.Clamp(baseSide, MinMarkerSizePx, MaxMarkerSizePx);
            }

            float aspect = 1f;
            if (markerImage != null && markerImage.sprite != null)
            {
                Rect r = markerImage.sprite.rect;
                if (r.height > 0.001f)
                {
                    aspect = r.width / r.height;
                }
            }

            float targetW;
            float targetH;

            // Keep native aspect (pacman) while constraining the bigger axis.
            if (aspect >= 1f)
            {
                targetW = side;
                targetH = side / aspect;
            }
            else
            {
                targetH = side;
                targetW = side * aspect;
            }

            Vector2 targetSize = new Vector2(targetW, targetH);
            if (markerRect.sizeDelta != targetSize)
            {
                markerRect.sizeDelta = targetSize;
            }

            // Always CLEAN scale: if scale drifted from (1,1) with reset-only-on-change, width/height
            // would be divided twice and markers looked larger/smaller after device vs editor code path.
            if (markerRect.localScale != Vector3.one)
            {
                markerRect.localScale = Vector3.one;
            }

            if (markerImage != null && !markerImage.preserveAspect)
            {
                markerImage.preserveAspect = true;
            }
        }

        /// <summary>
        /// Remote side = resolved local side × 0.85 × scale. With side 18 and scale 0.92 that is
        /// 14.08 px, then clamped by both limits.
        /// </summary>
        private void ApplySquareMarkerSize(RectTransform markerRect, float scaleMul)
        {
            float side = ResolveLocalBallonSide() * 0.85f * scaleMul;
            side = Mathf.Clamp(side, MinMarkerSizePx, Mathf.Max(MaxMarkerSizePx, 48f));
            Image img = markerRect != null ? markerRect.GetComponent<Image>() : null;
            ApplyMarkerSize(markerRect, img, side, clampToMarkerLimits: true);
        }

        /// <summary>
        /// Recomputes the cached base sizes on each heavy pass, capturing the authored size first
        /// if that has not happened yet.
        /// </summary>
        private void EnsureMarkerBaseSizes()
        {
            if (!_capturedDesignBallonSize)
            {
                CaptureDesignBallonSize();
            }

            float side = ResolveLocalBallonSide();
            _baseLocalBallonSize = new Vector2(side, side);
            float remoteSide = Mathf.Max(32f, side * 0.85f);
            _baseRemoteMarkerSize = new Vector2(remoteSide, remoteSide);
        }

        private void SetupMapMarkerRect(RectTransform markerRect)
        {
            if (markerRect == null)
            {
                return;
            }

            Vector2 centeredAnchor = new Vector2(0.5f, 0.5f);
            markerRect.anchorMin = markerRect.anchorMax = markerRect.pivot = centeredAnchor;
        }

        /// <summary>
        /// Updates one enemy's visibility state. An ally spot or direct sight refreshes the frozen
        /// position and leaves lost mode; hidden time accumulates until an enemy that has been seen
        /// enters lost mode and gets a lost marker. The state is a struct, so it is written back at
        /// each exit.
        /// </summary>
        private void UpdateEnemyVisibilityState(MultiplayerPlayer player, bool rawVisible, Vector3 worldPos, bool allySpotted)
        {
            int playerId = player.ID;
            if (!_enemyVisStates.TryGetValue(playerId, out EnemyRadarVisState st))
            {
                st = new EnemyRadarVisState();
            }

            if (allySpotted)
            {
                st.hasBeenSeen = true;
                st.frozenPos = worldPos;
                st.lostMode = false;
                st.invisibleStreak = 0f;
                _lostEnemyMarkers.Remove(playerId);
                _markerPool.Remove(LostEnemyMarkerId(playerId));
                _enemyVisStates[playerId] = st;
                return;
            }

            if (rawVisible)
            {
                st.hasBeenSeen = true;
                st.frozenPos = worldPos;
                st.invisibleStreak = 0f;
                if (st.lostMode)
                {
                    st.lostMode = false;
                    _lostEnemyMarkers.Remove(playerId);
                    _markerPool.Remove(LostEnemyMarkerId(playerId));
                }
            }
            else
            {
                // Each call adds the current frame's Time.deltaTime, while calls run on the
                // throttled radar interval.
                st.invisibleStreak += Time.deltaTime;
                if (st.hasBeenSeen && !st.lostMode && !allySpotted && st.invisibleStreak >= lostEnemyEnterDelay)
                {
                    st.lostMode = true;
                    st.frozenPos = worldPos;
                    st.lostSince = Time.time;
                    _lostEnemyMarkers[playerId] = new PlayerRadarMetadata
                    {
                        Team = TeamExtensions.GetTeam(player),
                        Time = st.lostSince,
                        Position = st.frozenPos
                    };
                }
            }

            _enemyVisStates[playerId] = st;
        }

        private bool IsEnemyInLostMode(int playerId)
        {
            return _enemyVisStates.TryGetValue(playerId, out EnemyRadarVisState st) && st.lostMode;
        }

        /// <summary>
        /// Map-space rotation for a world yaw; BuildProjection sets WorldYaw to 0, so after
        /// calibration this returns the yaw unchanged.
        /// </summary>
        private float GetMapMarkerRotationZ(float worldEulerY)
        {
            float worldYaw = projection.WorldYaw;
            return worldEulerY - worldYaw;
        }

        /// <summary>
        /// Uses the main camera while spectating, otherwise the local player's own camera, and the
        /// main camera as a last fallback; null when none is active.
        /// </summary>
        private Camera GetLocalRadarCamera()
        {
            if (_spectatorFollowTarget != null && Camera.main != null && Camera.main.isActiveAndEnabled)
            {
                return Camera.main;
            }

            if (_localMovement != null && _localMovement.PlayerCamera != null)
            {
                Camera camera = _localMovement.PlayerCamera.GetComponent<Camera>()
                    ?? _localMovement.PlayerCamera.GetComponentInChildren<Camera>(true);
                if (camera != null && camera.isActiveAndEnabled)
                {
                    return camera;
                }
            }

            if (Camera.main != null && Camera.main.isActiveAndEnabled)
            {
                return Camera.main;
            }

            return null;
        }

        /// <summary>
        /// Is the enemy actually visible from our camera? Checks a few torso/head heights and
        /// runs line-of-sight raycasts, ignoring our own body and FP weapon layer.
        /// </summary>
        private bool CanLocalSeeEnemyOnRadar(GameObject playerObj)
        {
            if (playerObj == null)
            {
                return false;
            }

            // The developer mod menu's wallhack sees everything — radar mirrors that.
            if (DevModMenu.WallhackActive)
            {
                return true;
            }

            Camera radarCamera = GetLocalRadarCamera();
            if (radarCamera == null)
            {
                return false;
            }

            Vector3 basePos = GetPlayerRadarWorldPosition(playerObj);

            // Z at or below 0.05 means the point is behind or almost at the camera, and points
            // outside the widened viewport are skipped; the first clear ray is enough.
            for (int i = 0; i < RadarTargetHeightOffsets.Length; i++)
            {
                Vector3 target = basePos + Vector3.up * RadarTargetHeightOffsets[i];
                Vector3 viewport = radarCamera.WorldToViewportPoint(target);
                if (viewport.z <= 0.05f ||
                    viewport.x < -radarViewportMargin || viewport.x > 1f + radarViewportMargin ||
                    viewport.y < -radarViewportMargin || viewport.y > 1f + radarViewportMargin)
                {
                    continue;
                }

                if (HasRadarLineOfSight(radarCamera.transform.position, target, playerObj.transform))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Recognises the viewer's own colliders through the transform hierarchy, the bound
        /// movement controller or the viewer's PlayerStats.
        /// </summary>
        private bool IsLocalPlayerRadarCollider(Collider col)
        {
            if (col == null || cachedLocalPlayerObject == null)
            {
                return false;
            }

            Transform localRoot = _cachedLocalPlayerPhotonView != null
                ? _cachedLocalPlayerPhotonView.transform
                : cachedLocalPlayerObject.transform;

            if (col.transform == localRoot || col.transform.IsChildOf(localRoot))
            {
                return true;
            }

            if (_localMovement != null && col.GetComponentInParent<PlayerMovementController>() == _localMovement)
            {
                return true;
            }

            PlayerStats localStats = cachedLocalPlayerObject.GetComponent<PlayerStats>()
                ?? cachedLocalPlayerObject.GetComponentInParent<PlayerStats>()
                ?? cachedLocalPlayerObject.GetComponentInChildren<PlayerStats>();
            return localStats != null && col.GetComponentInParent<PlayerStats>() == localStats;
        }

        /// <summary>
        /// A collider does not block sight when it is null, belongs to the target, belongs to the
        /// viewer, or lies on a player, hitbox or weapon layer. As a result, no player body blocks
        /// another.
        /// </summary>
        private bool IsIgnoredRadarOccluder(Collider col, Transform targetRoot)
        {
            if (col == null)
            {
                return true;
            }

            if (targetRoot != null && (col.transform == targetRoot || col.transform.IsChildOf(targetRoot)))
            {
                return true;
            }

            if (targetRoot != null)
            {
                PlayerStats targetStats = targetRoot.GetComponent<PlayerStats>()
                    ?? targetRoot.GetComponentInParent<PlayerStats>()
                    ?? targetRoot.GetComponentInChildren<PlayerStats>();
                if (targetStats != null && col.GetComponentInParent<PlayerStats>() == targetStats)
                {
                    return true;
                }

                PlayerMovementController targetMove = targetRoot.GetComponent<PlayerMovementController>()
                    ?? targetRoot.GetComponentInParent<PlayerMovementController>()
                    ?? targetRoot.GetComponentInChildren<PlayerMovementController>();
                if (targetMove != null && col.GetComponentInParent<PlayerMovementController>() == targetMove)
                {
                    return true;
                }
            }

            if (IsLocalPlayerRadarCollider(col))
            {
                return true;
            }

            if (col.gameObject.layer == _playerLayer || col.gameObject.layer == _playerHitboxLayer)
            {
                return true;
            }

            if (_weaponLayer >= 0 && col.gameObject.layer == _weaponLayer)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any hit that is not ignored between the two points blocks sight, so the order of hits
        /// does not matter; points closer than 0.05 m count as visible.
        /// </summary>
        private bool HasRadarLineOfSight(Vector3 from, Vector3 to, Transform targetRoot)
        {
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            if (dist < 0.05f)
            {
                return true;
            }

            int hitCount = Physics.RaycastNonAlloc(from, delta / dist, radarOcclusionHits, dist, _radarOcclusionMask,
                QueryTriggerInteraction.Ignore);
            if (hitCount == radarOcclusionHits.Length)
            {
                // Array saturated — fall back to the allocating RaycastAll path once.
                RaycastHit[] full = Physics.RaycastAll(from, delta / dist, dist, _radarOcclusionMask,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < full.Length; i++)
                {
                    if (!IsIgnoredRadarOccluder(full[i].collider, targetRoot))
                    {
                        return false;
                    }
                }

                return true;
            }

            for (int i = 0; i < hitCount; i++)
            {
                if (!IsIgnoredRadarOccluder(radarOcclusionHits[i].collider, targetRoot))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Tell teammates we see this enemy (throttled).</summary>
        private void TryBroadcastEnemySpottedToAllies(int enemyId, int spotterId, Vector3 enemyPosition)
        {
            if (photonView == null || enemyId == 0 || spotterId == 0)
            {
                return;
            }

            long pairKey = ((long)spotterId << 32) | (uint)enemyId;
            if (_lastAllySpotSent.TryGetValue(pairKey, out float lastSent) && Time.time - lastSent < allySpotRpcInterval)
            {
                return;
            }

            _lastAllySpotSent[pairKey] = Time.time;

            if (GameManager.instance != null && GameManager.instance.GameManagerPhotonView != null)
            {
                GameManager.instance.GameManagerPhotonView.RPC(
                    "RPC_AllySeesEnemy",
                    NetworkTargets.Others,
                    enemyId,
                    spotterId,
                    enemyPosition);
                return;
            }

            if (photonView != null)
            {
                photonView.RPC("RPC_AllySeesEnemy", NetworkTargets.Others,
                    enemyId,
                    spotterId,
                    enemyPosition);
            }
        }

        /// <summary>Called on every client (including sender) via GameManager RPC.</summary>
        public void OnAllySpottedEnemy(int enemyId, int spotterId, Vector3 enemyPosition)
        {
            if (enemyId == 0 || spotterId == 0)
            {
                return;
            }

            // The sighting is kept only when the spotter is on the viewer's team, neither side is
            // a spectator, and the enemy is on a different team.
            MultiplayerPlayer spotter = MultiplayerNetwork.FindPlayer(spotterId);
            MultiplayerPlayer enemy = MultiplayerNetwork.FindPlayer(enemyId);
            MultiplayerPlayer perspective = _spectatorPerspectivePlayer != null
                ? _spectatorPerspectivePlayer
                : MultiplayerNetwork.player;
            if (spotter == null || enemy == null || perspective == null)
            {
                return;
            }

            var spotterTeam = TeamExtensions.GetTeam(spotter);
            var enemyTeam = TeamExtensions.GetTeam(enemy);
            var myTeam = TeamExtensions.GetTeam(perspective);

            if (spotterTeam == MultiplayerTeams.Team.spectators ||
                spotterTeam != myTeam ||
                enemyTeam == MultiplayerTeams.Team.spectators ||
                enemyTeam == spotterTeam)
            {
                return;
            }

            allySeenEnemyTimer[enemyId] = 0f;
            _lastAllySpottedPositions[enemyId] = enemyPosition;
        }

        /// <summary>Local confirmation (own shot) or RPC — never trust a spotter ID alone.</summary>
        public void ReportAllySpottedEnemy(int enemyId, int spotterId, Vector3 enemyPosition)
        {
            if (enemyId == 0 || spotterId == 0)
            {
                return;
            }

            // An enemy that cannot be resolved or is dead has its sighting state wiped instead; an
            // ID not in the roster skips that check.
            MultiplayerPlayer enemyPlayer = MultiplayerNetwork.FindPlayer(enemyId);
            if (enemyPlayer != null)
            {
                GameObject enemyObj = ResolveRadarPlayerObject(enemyPlayer);
                PlayerStats enemyStats = enemyObj != null
                    ? enemyObj.GetComponent<PlayerStats>() ?? enemyObj.GetComponentInChildren<PlayerStats>()
                    : null;
                if (enemyStats == null || !enemyStats.isAlive || enemyStats.PlayerHealth <= 0)
                {
                    allySeenEnemyTimer.Remove(enemyId);
                    _lastAllySpottedPositions.Remove(enemyId);
                    _lostEnemyMarkers.Remove(enemyId);
                    _enemyVisStates.Remove(enemyId);
                    _markerPool?.Remove(enemyId);
                    _markerPool?.Remove(LostEnemyMarkerId(enemyId));
                    return;
                }
            }

            OnAllySpottedEnemy(enemyId, spotterId, enemyPosition);
            TryBroadcastEnemySpottedToAllies(enemyId, spotterId, enemyPosition);
        }

        /// <summary>Full-map locator uses the large map panel geometry; mini-map uses _radarRadius.</summary>
        private Vector2 MapWorldToLocalRadar(Vector3 worldPos)
        {
            if (isFullMapMode && _fullMapTransform != null)
            {
                return MapWorldToFullRadar(worldPos);
            }

            Vector2 pos = MapWorldToMapUI(worldPos);
            Vector2 rel = pos - _localPlayerMapUIPos;
            if (rel.magnitude > _radarRadius)
            {
                rel = rel.normalized * _radarRadius;
                pos = _localPlayerMapUIPos + rel;
            }

            return pos;
        }

        /// <summary>
        /// Projects onto the full panel. On a 900 px panel with a 110 m cover, an offset of (11, 0,
        /// −22) m from the centre maps to (90, −180) px, and results are clamped 18 px inside each
        /// edge, to ±432 px.
        /// </summary>
        private Vector2 MapWorldToFullRadar(Vector3 worldPos)
        {
            if (_fullMapTransform == null)
            {
                return Vector2.zero;
            }

            Vector2 fullMapSize = _fullMapTransform.rect.size;
            if (fullMapSize.x <= 0.01f || fullMapSize.y <= 0.01f)
            {
                fullMapSize = _fullMapTransform.sizeDelta;
            }

            // Must match projection.WorldCover (GetObjectSize() * 0.55 * 2 = max(mapSide) * modifier).
            // Using MapGlobalSize alone (raw XZ bounds) misplaces markers and bomb sites without inspector tweaks.
            float projectedWorldSide = projection.WorldCover > 0.001f
                ? projection.WorldCover
                : Mathf.Max(MapGlobalSize, 0.001f);
            Vector3 local = Quaternion.Euler(0f, -projection.WorldYaw, 0f) * (worldPos - projection.Center);
            float xNorm = local.x / projectedWorldSide;
            float yNorm = local.z / projectedWorldSide;
            Vector2 mapLocal = new Vector2(xNorm * fullMapSize.x, yNorm * fullMapSize.y);

            float halfMapWidth = Mathf.Max(0f, fullMapSize.x * 0.5f - MiniBombSiteMarkerSize);
            float halfMapHeight = Mathf.Max(0f, fullMapSize.y * 0.5f - MiniBombSiteMarkerSize);
            mapLocal.x = Mathf.Clamp(mapLocal.x, -halfMapWidth, halfMapWidth);
            mapLocal.y = Mathf.Clamp(mapLocal.y, -halfMapHeight, halfMapHeight);
            return mapLocal;
        }

        /// <summary>
        /// Projects a world position into minimap UI space.
        /// </summary>
        private Vector2 MapWorldToMapUI(Vector3 worldPos)
        {
            // Keep minimap overlays (wall dots, ping ghost) in the SAME projected
            // world-cover space as the player / fullscreen map / bomb markers
            // (MapWorldToFullRadar).
            projection.UiMapWidth = _uiMapWidth > 0.01f ? _uiMapWidth : _mapSize;
            projection.UiMapHeight = _uiMapHeight > 0.01f ? _uiMapHeight : _mapSize;
            return projection.WorldToMapUI(worldPos);
        }
        #endregion

        #region Ally Spotting System
        /// <summary>
        /// Ages every received sighting and drops those older than allySpottedRadarSeconds along
        /// with their positions. Keys are copied first because the timer dictionary is rewritten
        /// inside the loop.
        /// </summary>
        private void UpdateAllySeenEnemies()
        {
            if (allySeenEnemyTimer.Count == 0)
            {
                return;
            }

            _allySeenEnemyIdsScratch.Clear();
            _expiredAllySeenEnemyIdsScratch.Clear();
            foreach (int enemyId in allySeenEnemyTimer.Keys)
            {
                _allySeenEnemyIdsScratch.Add(enemyId);
            }

            for (int i = 0; i < _allySeenEnemyIdsScratch.Count; i++)
            {
                int enemyId = _allySeenEnemyIdsScratch[i];
                if (allySeenEnemyTimer.TryGetValue(enemyId, out float durationSeen))
                {
                    durationSeen += Time.deltaTime;
                    allySeenEnemyTimer[enemyId] = durationSeen;

                    if (durationSeen > allySpottedRadarSeconds)
                    {
                        _expiredAllySeenEnemyIdsScratch.Add(enemyId);
                        _lastAllySpottedPositions.Remove(enemyId);
                    }
                }
            }

            for (int i = 0; i < _expiredAllySeenEnemyIdsScratch.Count; i++)
            {
                allySeenEnemyTimer.Remove(_expiredAllySeenEnemyIdsScratch[i]);
            }
        }

        /// <summary>
        /// A sighting is accepted only when it comes from the spotter named in it or from the
        /// master client.
        /// </summary>
        [NetworkRpc]
        private void RPC_AllySeesEnemy(int enemyID, int spotterID, Vector3 enemyPosition, NetworkMessageInfo info)
        {
            if (info.sender == null || (info.sender.ID != spotterID && !info.sender.IsMasterClient))
            {
                return;
            }

            OnAllySpottedEnemy(enemyID, spotterID, enemyPosition);
        }

        [NetworkRpc]
        private void RPC_AllySeesBomb()
        {
            OnAllySpottedBomb();
        }

        public void SetLocalPlayerDead(bool isDead)
        {
            isLocalPlayerDead = isDead;
        }

        // Complete radar refresh used after teleport/map spawn transitions.
        public void ClearRadar()
        {
            if (_markerPool != null)
            {
                _markerPool.Clear();
            }

            foreach (Image cone in _teamVisionConeImages.Values)
            {
                if (cone != null)
                {
                    Destroy(cone.gameObject);
                }
            }

            _teamVisionConeImages.Clear();
            _teamVisionConePlayerObjects.Clear();
            _teamVisionConeIdsInUse.Clear();
            _teamVisionConeIdsScratch.Clear();
            if (_teamVisionConeSprite != null)
            {
                Destroy(_teamVisionConeSprite);
            }

            if (_teamVisionConeTexture != null)
            {
                Destroy(_teamVisionConeTexture);
            }

            _teamVisionConeSprite = null;
            _teamVisionConeTexture = null;

            _deadPlayersTimer.Clear();
            _expiredDeadMarkerIds.Clear();
            _lostEnemyMarkers.Clear();
            _allyBombRevealed = false;
        }

        /// <summary>Lost-enemy marker ids start at 100000, above player ids; the bomb-world icon uses 200001.</summary>
        public static int LostEnemyMarkerId(int photonPlayerId)
        {
            return 100000 + photonPlayerId;
        }

        /// <summary>Call from GameManager/DeviceRuntime to find radar after HUD/device restore.</summary>
        public static RadarManager Resolve()
        {
            return FindFirstObjectByType<RadarManager>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// Hides the bomb from the blue team until it is revealed again, since
        /// ShouldShowBombMarkerToTeam then needs own LOS.
        /// </summary>
        public void ClearWorldBombRadarReveal()
        {
            _allyBombRevealed = false;
            _markerPool?.Remove(BombWorldMarkerId);
        }

        public void OnAllySpottedBomb()
        {
            _allyBombRevealed = true;
        }

        /// <summary>
        /// Reveals locally first, then broadcasts subject to the throttle.
        /// </summary>
        public void ReportAllySpottedBomb()
        {
            OnAllySpottedBomb();
            TryBroadcastAllySpottedBomb();
        }

        private void TryBroadcastAllySpottedBomb()
        {
            if (Time.time < _allyBombSpotRpcTimer)
            {
                return;
            }

            _allyBombSpotRpcTimer = Time.time + allySpotRpcInterval;

            if (GameManager.instance != null && GameManager.instance.GameManagerPhotonView != null)
            {
                GameManager.instance.GameManagerPhotonView.RPC(
                    "RPC_AllySeesBomb",
                    NetworkTargets.Others);
                return;
            }

            if (photonView != null)
            {
                photonView.RPC("RPC_AllySeesBomb", NetworkTargets.Others);
            }
        }

        /// <summary>
        /// Only a living blue player who is not spectating tests LOS to the bomb, and only until it
        /// has been revealed.
        /// </summary>
        private void UpdateWorldBombSpotting()
        {
            if (_spectatorFollowTarget != null || isLocalPlayerDead)
            {
                return;
            }

            MultiplayerPlayer localPlayer = MultiplayerNetwork.player;
            if (localPlayer == null ||
                TeamExtensions.GetTeam(localPlayer) != MultiplayerTeams.Team.blue)
            {
                return;
            }

            if (!TryResolveWorldBombMarker(out Vector3 bombPos, out bool planted))
            {
                return;
            }

            if (_allyBombRevealed)
            {
                return;
            }

            if (CanLocalSeeBombOnRadar(bombPos))
            {
                ReportAllySpottedBomb();
            }
        }

        /// <summary>
        /// Succeeds only in bomb mode when a BombManager can report a radar position;
        /// BombManager.Instance is tried first, then a scene search.
        /// </summary>
        private bool TryResolveWorldBombMarker(out Vector3 bombPos, out bool planted)
        {
            bombPos = Vector3.zero;
            planted = false;

            GameManager gm = GameManager.instance;
            if (gm == null || !gm.IsBombGameModeActive())
            {
                return false;
            }

            BombManager bomb = BombManager.Instance;
            if (bomb == null)
            {
                bomb = FindAnyObjectByType<BombManager>();
            }

            return bomb != null && bomb.TryGetRadarBombPosition(out bombPos, out planted);
        }

        /// <summary>
        /// Red always sees the bomb; blue sees it once revealed or with own LOS; every other team
        /// never does.
        /// </summary>
        private bool ShouldShowBombMarkerToTeam(MultiplayerTeams.Team myTeam, Vector3 bombPos)
        {
            if (myTeam == MultiplayerTeams.Team.red)
            {
                return true;
            }

            if (myTeam != MultiplayerTeams.Team.blue)
            {
                return false;
            }

            if (_allyBombRevealed)
            {
                return true;
            }

            return CanLocalSeeBombOnRadar(bombPos);
        }

        private bool CanLocalSeeBombOnRadar(Vector3 bombPos)
        {
            if (DevModMenu.WallhackActive)
            {
                return true;
            }

            Camera radarCamera = GetLocalRadarCamera();
            if (radarCamera == null)
            {
                return false;
            }

            // Aims 0.35 m above the bomb. With no target root, only the viewer's own colliders,
            // player layers and the weapon layer are ignored.
            Vector3 target = bombPos + Vector3.up * 0.35f;
            Vector3 viewport = radarCamera.WorldToViewportPoint(target);
            if (viewport.z <= 0.05f)
            {
                return false;
            }

            float margin = radarViewportMargin;
            if (viewport.x < -margin || viewport.x > 1f + margin
                || viewport.y < -margin || viewport.y > 1f + margin)
            {
                return false;
            }

            return HasRadarLineOfSight(radarCamera.transform.position, target, null);
        }

        /// <summary>
        /// A planted bomb uses EnemyColor; a loose bomb is white for red and EnemyColor for
        /// everyone else.
        /// </summary>
        private Color GetWorldBombMarkerColor(bool planted, MultiplayerTeams.Team myTeam)
        {
            if (planted)
            {
                return EnemyColor;
            }

            return myTeam == MultiplayerTeams.Team.red
                ? Color.white
                : EnemyColor;
        }

        /// <summary>
        /// Pulses between 0.35 and 1 on the beep interval: with a 1 s interval, alpha is 1 at phase
        /// 0 and 0.35 at phase 0.5. Without UI it uses 2 s, and intervals are floored at 0.08 s.
        /// </summary>
        private float GetPlantedBombMarkerAlpha()
        {
            BombManager bomb = BombManager.Instance;
            if (bomb == null)
            {
                return 1f;
            }

            float timeLeft = bomb.GetBombSecondsLeft();
            if (timeLeft <= 0f)
            {
                return 1f;
            }

            BombModeUIController ui = BombModeUIController.Resolve();
            float beatInterval = ui != null ? ui.GetBeepIntervalForTimeLeft(timeLeft) : 2f;
            beatInterval = Mathf.Max(0.08f, beatInterval);
            float phase = (Time.time % beatInterval) / beatInterval;
            return Mathf.Lerp(0.35f, 1f, 0.5f + 0.5f * Mathf.Cos(phase * Mathf.PI * 2f));
        }

        /// <summary>
        /// Places the bomb icon when the bomb is known and allowed for the team. It reparents the
        /// icon each pass, puts it last so it draws on top, and removes it when there is no sprite.
        /// </summary>
        private void DrawWorldBombMarker(MultiplayerTeams.Team myTeam)
        {
            if (!TryResolveWorldBombMarker(out Vector3 bombPos, out bool planted))
            {
                _markerPool.Remove(BombWorldMarkerId);
                return;
            }

            if (!ShouldShowBombMarkerToTeam(myTeam, bombPos))
            {
                _markerPool.Remove(BombWorldMarkerId);
                return;
            }

            Image imgMarker = _markerPool.GetOrCreate(BombWorldMarkerId);
            if (imgMarker == null)
            {
                return;
            }

            RectTransform rtMarker = imgMarker.GetComponent<RectTransform>();
            RectTransform parentRect = isFullMapMode && _fullMapTransform != null
                ? _fullMapTransform
                : _miniMapTransform;
            rtMarker.SetParent(parentRect, false);
            SetupMapMarkerRect(rtMarker);
            rtMarker.anchoredPosition = MapWorldToLocalRadar(bombPos);
            rtMarker.localRotation = Quaternion.identity;
            rtMarker.SetAsLastSibling();

            imgMarker.sprite = ResolveBombCarrierMarkerSprite();
            if (imgMarker.sprite == null)
            {
                _markerPool.Remove(BombWorldMarkerId);
                return;
            }

            imgMarker.preserveAspect = true;
            imgMarker.raycastTarget = false;
            imgMarker.enabled = true;

            Color markerColor = GetWorldBombMarkerColor(planted, myTeam);
            if (planted)
            {
                markerColor.a = GetPlantedBombMarkerAlpha();
            }

            imgMarker.color = markerColor;
            ApplySquareMarkerSize(rtMarker, 1f);
        }

        private Sprite ResolveBombCarrierMarkerSprite()
        {
            return BombCarrierMarkerSprite;
        }

        /// <summary>
        /// Clears every per-player state and marker for one ID. IDs of 0 or less are ignored,
        /// including the negative IDs that IsClientBotPlayer treats as bots.
        /// </summary>
        public void ClearPlayerRadarMarkers(int photonPlayerId)
        {
            if (photonPlayerId <= 0)
            {
                return;
            }

            _deadPlayersTimer.Remove(photonPlayerId);
            _expiredDeadMarkerIds.Remove(photonPlayerId);
            _lostEnemyMarkers.Remove(photonPlayerId);
            _enemyVisStates.Remove(photonPlayerId);
            _smoothedRadarWorldPos.Remove(photonPlayerId);

            if (_markerPool != null)
            {
                _markerPool.Remove(photonPlayerId);
                _markerPool.Remove(LostEnemyMarkerId(photonPlayerId));
            }
        }

        /// <summary>
        /// For the local player, respawn also resets all cached bindings and forces an immediate
        /// rescan, sample and rotation snap, so the radar does not wait out the scan throttle.
        /// </summary>
        public void OnPlayerRespawned(int photonPlayerId)
        {
            ClearPlayerRadarMarkers(photonPlayerId);

            MultiplayerPlayer localPlayer = MultiplayerNetwork.player;
            if (localPlayer == null || localPlayer.ID != photonPlayerId)
            {
                return;
            }

            isLocalPlayerDead = false;
            _spectatorFollowTarget = null;
            _spectatorPerspectivePlayer = null;
            cachedLocalPlayerObject = null;
            _localMovement = null;
            _cachedLocalPlayerPhotonView = null;
            _nextPhotonViewScanAt = 0f;
            _hasSmoothedRadarRotation = false;
            hasLocalPlayer = false;
            UpdateLocalPlayerPosition();
            UpdateRadarTransformSmooth();
        }
        #endregion

        #region Full Map Mode
        public void ToggleFullMapMode()
        {
            SetFullMapMode(!isFullMapMode);
        }

        /// <summary>
        /// Opening needs a bound full-map image. It records whether the minimap was active, swaps
        /// visibility and input, moves the map to the top, and redraws in the same frame.
        /// </summary>
        public void SetFullMapMode(bool enabled)
        {
            if (enabled && FullMapRawImage == null)
            {
                return;
            }

            bool stateChanged = isFullMapMode != enabled;
            if (!stateChanged)
            {
                return;
            }

            if (enabled)
            {
                _miniMapWasActiveBeforeFullMap = RadarImage != null && RadarImage.gameObject.activeSelf;
            }

            isFullMapMode = enabled;

            if (enabled)
            {
                ConfigureFullMapImage();
                BindFullMapClickHandler();

                // The map still opens without a texture; only an error is logged.
                if (FullMapRawImage.texture == null)
                {
                    Debug.LogError("[RadarManager] Can't show full map: minimap texture is not loaded.", this);
                }
            }

            if (FullMapRawImage != null)
            {
                FullMapRawImage.raycastTarget = enabled;
            }

            if (RadarImage != null)
            {
                bool showMiniMap = !enabled && _miniMapWasActiveBeforeFullMap;
                if (RadarImage.gameObject.activeSelf != showMiniMap)
                {
                    RadarImage.gameObject.SetActive(showMiniMap);
                }
            }

            if (FullMapRawImage != null && FullMapRawImage.gameObject.activeSelf != enabled)
            {
                FullMapRawImage.gameObject.SetActive(enabled);
            }

            if (enabled && FullMapRawImage != null)
            {
                FullMapRawImage.transform.SetAsLastSibling();
            }

            if (stateChanged && hasLocalPlayer && _markerPool != null && mapBoundsComputed)
            {
                // Same-frame refresh so markers/overlays appear immediately after toggle.
                UpdateRadarView();
            }
        }

        public void CloseFullMapMode()
        {
            SetFullMapMode(false);
        }

        /// <summary>
        /// Call once per frame with the button state. With a 0.25 s threshold, a press at 10.00
        /// opens the map at 10.25 and the release closes it; a release at 10.10 places a ping in
        /// front instead.
        /// </summary>
        public void UpdateFullMapButtonInput(bool pressed, bool canUseFullMap)
        {
            if (!canUseFullMap)
            {
                CancelFullMapButtonInput();
                return;
            }

            if (pressed)
            {
                if (!_fullMapButtonWasPressed)
                {
                    _fullMapButtonWasPressed = true;
                    _fullMapButtonPressedAt = Time.unscaledTime;
                    _fullMapOpenedFromButtonHold = false;
                }

                if (!_fullMapOpenedFromButtonHold && Time.unscaledTime - _fullMapButtonPressedAt >= Mathf.Max(0.05f, fullMapHoldThreshold))
                {
                    _fullMapOpenedFromButtonHold = true;
                    SetFullMapMode(true);
                }
                return;
            }

            if (!_fullMapButtonWasPressed)
            {
                return;
            }

            // Also treats a release that arrives after the threshold as a hold, even if no pressed
            // frame opened the map in between.
            bool holdOpened = _fullMapOpenedFromButtonHold
                || Time.unscaledTime - _fullMapButtonPressedAt >= Mathf.Max(0.05f, fullMapHoldThreshold);
            _fullMapButtonWasPressed = false;
            _fullMapOpenedFromButtonHold = false;

            if (holdOpened)
            {
                SetFullMapMode(false);
                return;
            }

            TryPlaceTeamPingInFront();
        }

        /// <summary>
        /// Closes the map only when a hold opened it, then resets the press state.
        /// </summary>
        public void CancelFullMapButtonInput()
        {
            if (_fullMapOpenedFromButtonHold)
            {
                SetFullMapMode(false);
            }

            _fullMapButtonWasPressed = false;
            _fullMapOpenedFromButtonHold = false;
        }

        /// <summary>
        /// Pings the nearest valid surface under the centre of the screen.
        /// </summary>
        public bool TryPlaceTeamPingInFront()
        {
            if (!CanSendTeamPing() || !TryGetPingCameraHit(out RaycastHit hit))
            {
                return false;
            }

            return SendTeamPing(hit.point, hit.normal);
        }

        /// <summary>
        /// Inverts MapWorldToFullRadar for a click. On a 900 px panel with a 110 m cover, a click
        /// at (90, −180) px maps to (11, −22) m from the centre; a ray is then cast straight down
        /// from above to find the surface.
        /// </summary>
        private void TryPlaceTeamPingFromFullMap(Vector2 screenPosition)
        {
            if (!isFullMapMode || _fullMapTransform == null || !CanSendTeamPing()
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _fullMapTransform,
                    screenPosition,
                    GetFullMapEventCamera(),
                    out Vector2 mapLocal))
            {
                return;
            }

            Rect rect = _fullMapTransform.rect;
            if (!rect.Contains(mapLocal))
            {
                return;
            }

            Vector2 mapSize = rect.size;
            if (mapSize.x <= 0.01f || mapSize.y <= 0.01f)
            {
                return;
            }

            float halfMapWidth = Mathf.Max(0f, mapSize.x * 0.5f - MiniBombSiteMarkerSize);
            float halfMapHeight = Mathf.Max(0f, mapSize.y * 0.5f - MiniBombSiteMarkerSize);
            mapLocal.x = Mathf.Clamp(mapLocal.x, -halfMapWidth, halfMapWidth);
            mapLocal.y = Mathf.Clamp(mapLocal.y, -halfMapHeight, halfMapHeight);

            float projectedWorldSide = projection.WorldCover > 0.001f
                ? projection.WorldCover
                : Mathf.Max(MapGlobalSize, 0.001f);
            Vector3 local = new Vector3(mapLocal.x * projectedWorldSide / mapSize.x, 0f, mapLocal.y * projectedWorldSide / mapSize.y);
            Vector3 worldOnMapPlane = projection.Center + Quaternion.Euler(0f, projection.WorldYaw, 0f) * local;
            float rayStartY = Mathf.Max(mapWorldBounds.max.y + 100f, localPlayerPosition.y + 100f);
            float rayDistance = Mathf.Max(500f, mapWorldBounds.size.y + 500f);
            Ray ray = new Ray(new Vector3(worldOnMapPlane.x, rayStartY, worldOnMapPlane.z), Vector3.down);
            if (TryGetPingSurfaceHit(ray, rayDistance, out RaycastHit hit))
            {
                SendTeamPing(hit.point, hit.normal);
            }
        }

        /// <summary>
        /// Overlay canvases take a null camera for point conversion; other render modes use the
        /// canvas's world camera.
        /// </summary>
        private Camera GetFullMapEventCamera()
        {
            Canvas canvas = FullMapRawImage != null ? FullMapRawImage.canvas : null;
            return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }

        /// <summary>
        /// Requires a live, unfinished match without a loading screen, and a living local player
        /// who is not a spectator; a player without PlayerStats is allowed.
        /// </summary>
        private bool CanSendTeamPing()
        {
            if (GameManager.instance == null || !GameManager.instance.IsAlive || GameManager.instance.MatchEnded
                || GameManager.instance.IsMapLoadingScreenActive() || isLocalPlayerDead)
            {
                return false;
            }

            MultiplayerPlayer localRadarPlayer = MultiplayerNetwork.player;
            if (localRadarPlayer == null || TeamExtensions.GetTeam(localRadarPlayer) == MultiplayerTeams.Team.spectators)
            {
                return false;
            }

            GameObject localPlayerObject = localRadarPlayer.TagObject as GameObject ?? cachedLocalPlayerObject;
            PlayerStats localStats = localPlayerObject != null
                ? localPlayerObject.GetComponent<PlayerStats>() ?? localPlayerObject.GetComponentInChildren<PlayerStats>()
                : null;
            return localStats == null || (localStats.isAlive && localStats.PlayerHealth > 0);
        }

        private bool TryGetPingCameraHit(out RaycastHit hit)
        {
            hit = default;
            Camera pingCamera = GetLocalRadarCamera();
            if (pingCamera == null)
            {
                return false;
            }

            Ray ray = pingCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            return TryGetPingSurfaceHit(ray, teamPingRaycastDistance, out hit);
        }

        /// <summary>
        /// RaycastAll returns hits in no set order, so the nearest hit that is not ignored is
        /// chosen by comparing distances.
        /// </summary>
        private bool TryGetPingSurfaceHit(Ray ray, float distance, out RaycastHit closestHit)
        {
            closestHit = default;
            int raycastMask = GetPingRaycastMask();
            RaycastHit[] hits = Physics.RaycastAll(ray, Mathf.Max(0.1f, distance), raycastMask, QueryTriggerInteraction.Ignore);
            float closestDistance = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit candidate = hits[i];
                Collider collider = candidate.collider;
                if (collider == null
                    || IsIgnoredPingCollider(collider)
                    || candidate.distance >= closestDistance)
                {
                    continue;
                }

                closestDistance = candidate.distance;
                closestHit = candidate;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Rebuilt for each ping from all 32 layers; unnamed layers have empty names and are kept.
        /// </summary>
        private int GetPingRaycastMask()
        {
            int mask = teamPingRaycastMask.value;
            for (int i = 0; i < 32; i++)
            {
                if (IsPingIgnoredLabel(LayerMask.LayerToName(i)))
                {
                    mask &= ~(1 << i);
                }
            }

            return mask;
        }

        /// <summary>
        /// Walks from the collider up to the root and rejects triggers, player parts, one-way
        /// bullet colliders, and any object whose tag, name or layer matches an ignore label.
        /// </summary>
        private static bool IsIgnoredPingCollider(Collider collider)
        {
            if (collider == null || collider.isTrigger)
            {
                return true;
            }

            for (Transform current = collider.transform; current != null; current = current.parent)
            {
                if (current.GetComponent<PlayerStats>() != null
                    || current.GetComponent<PlayerMovementController>() != null
                    || current.GetComponent<BulletLayerOneWayCollider>() != null)
                {
                    return true;
                }

                if (IsPingIgnoredLabel(current.gameObject.tag)
                    || IsPingNoHitLabel(current.gameObject.name)
                    || IsPingIgnoredLabel(LayerMask.LayerToName(current.gameObject.layer)))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsPingIgnoredLabel(string value)
        {
            return !string.IsNullOrEmpty(value)
                && (value.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("nodecal", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("bulletlayer", StringComparison.OrdinalIgnoreCase) >= 0
                    || IsPingNoHitLabel(value)
                    || value.IndexOf("ignore raycast", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool IsPingNoHitLabel(string value)
        {
            return !string.IsNullOrEmpty(value)
                && (value.IndexOf("nohit", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("no hit", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Applies the ping locally, spending the sender's own cooldown, then sends it to the other
        /// clients, who check team and cooldown again in ReceiveTeamPing.
        /// </summary>
        private bool SendTeamPing(Vector3 position, Vector3 normal)
        {
            if (!CanSendTeamPing())
            {
                return false;
            }

            GameManager gm = GameManager.instance;
            MultiplayerPlayer localRadarPlayer = MultiplayerNetwork.player;
            NetworkView gameManagerView = gm.GameManagerPhotonView;
            if (gameManagerView == null)
            {
                Debug.LogError("[RadarManager] Can't send team ping: GameManager NetworkView is missing.", this);
                return false;
            }

            if (!TryAcceptTeamPing(localRadarPlayer.ID))
            {
                return false;
            }

            MultiplayerTeams.Team team = TeamExtensions.GetTeam(localRadarPlayer);
            AddTeamPing(team, position, normal);
            gameManagerView.RPC("RPC_TeamRadarPing", NetworkTargets.Others, position, normal);
            return true;
        }

        /// <summary>
        /// Kept only when the sender has a valid ID, the sender's team matches the receiver's,
        /// neither is a spectator, and the sender is off cooldown.
        /// </summary>
        public void ReceiveTeamPing(int senderId, MultiplayerTeams.Team senderTeam, Vector3 position, Vector3 normal)
        {
            MultiplayerPlayer localRadarPlayer = MultiplayerNetwork.player;
            if (senderId <= 0 || localRadarPlayer == null
                || TeamExtensions.GetTeam(localRadarPlayer) != senderTeam
                || senderTeam == MultiplayerTeams.Team.spectators
                || !TryAcceptTeamPing(senderId))
            {
                return;
            }

            AddTeamPing(senderTeam, position, normal);
        }

        /// <summary>
        /// With a 0.8 s cooldown, pings at 1.0 and 1.5 keep only the first, while a third at 1.9 is
        /// accepted; rejected pings do not reset the timer.
        /// </summary>
        private bool TryAcceptTeamPing(int senderId)
        {
            if (senderId <= 0)
            {
                return false;
            }

            float now = Time.unscaledTime;
            if (_lastTeamPingAt.TryGetValue(senderId, out float lastAt)
                && now - lastAt < Mathf.Max(0.1f, teamPingCooldown))
            {
                return false;
            }

            _lastTeamPingAt[senderId] = now;
            return true;
        }

        /// <summary>
        /// Adds a ping, first dropping the oldest ones so at most 64 exist. A normal that is
        /// non-finite or near zero is replaced with up, otherwise it is normalized. The lifetime is
        /// clamped to 4–5 s.
        /// </summary>
        private void AddTeamPing(MultiplayerTeams.Team team, Vector3 position, Vector3 normal)
        {
            while (_teamPingMarkers.Count >= 64)
            {
                DestroyTeamPingMarker(_teamPingMarkers[0]);
                _teamPingMarkers.RemoveAt(0);
            }

            if (float.IsNaN(normal.x) || float.IsInfinity(normal.x) ||
                float.IsNaN(normal.y) || float.IsInfinity(normal.y) ||
                float.IsNaN(normal.z) || float.IsInfinity(normal.z) ||
                normal.sqrMagnitude < 0.001f)
            {
                normal = Vector3.up;
            }
            else
            {
                normal.Normalize();
            }

            Color teamColor = GetTeamPingColor(team);
            float now = Time.unscaledTime;
            var ping = new TeamPingMarker
            {
                Team = team,
                Position = position,
                CreatedAt = now,
                ExpiresAt = now + Mathf.Clamp(teamPingLifetime, 4f, 5f),
                MapImage = CreateTeamPingMapImage(teamColor),
                SurfaceNormal = normal,
                ColorBlock = new MaterialPropertyBlock(),
                ShadowColorBlock = new MaterialPropertyBlock()
            };
            // When the shader is missing, the ping exists only as a map icon.
            CreateTeamPingWorldMarker(ping, position, normal, teamColor);
            _teamPingMarkers.Add(ping);
            PlayTeamPingSound(position);
            // An immediate update places the new icon and starts its entrance animation at scale
            // 0.
            UpdateTeamPingMarkers();
        }

        private void PlayTeamPingSound(Vector3 position)
        {
            var statusManager = PlayerStatusManager.Instance;
            AudioClip clip = teamPingSound != null ? teamPingSound : statusManager != null ? statusManager.UI_Click : null;
            if (clip == null)
            {
                Debug.LogWarning("[RadarManager] Team ping sound is not assigned and no UI click sound is available.", this);
                return;
            }

            if (statusManager != null)
            {
                statusManager.PlayUiSound(clip, teamPingSoundVolume);
            }
            else
            {
                Camera mainCamera = Camera.main;
                AudioSource.PlayClipAtPoint(clip, mainCamera != null ? mainCamera.transform.position : position, teamPingSoundVolume);
            }
        }

        /// <summary>
        /// The icon starts without a parent; UpdateTeamPingMarkers parents it to the current map
        /// view.
        /// </summary>
        private Image CreateTeamPingMapImage(Color color)
        {
            GameObject markerObject = new GameObject("TeamPingMapMarker", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            Image image = markerObject.GetComponent<Image>();
            image.sprite = GetTeamPingSprite();
            image.color = color;
            image.raycastTarget = false;
            image.maskable = true;
            image.preserveAspect = true;
            RectTransform rect = image.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(14f, 14f);
            return image;
        }

        private Sprite GetTeamPingSprite()
        {
            if (_teamPingSprite == null)
            {
                _teamPingSprite = CreateTeamPingSprite(out _teamPingTexture);
            }

            return _teamPingSprite;
        }

        /// <summary>
        /// Builds a 64 px linear texture with two white rings at radii 26 and 15 and a centre dot,
        /// each bordered by a dark band from the `cross` mask; all other pixels stay transparent.
        /// </summary>
        private static Sprite CreateTeamPingSprite(out Texture2D texture)
        {
            Color32[] pixels = new Color32[64 * 64];
            Color32 icon = Color.white;
            Vector2 center = new Vector2(32f, 32f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                    bool ring = Mathf.Abs(distance - 26f) <= 2f;
                    bool innerRing = Mathf.Abs(distance - 15f) <= 2f;
                    bool cross = Mathf.Abs(distance - 26f) <= 4f || Mathf.Abs(distance - 15f) <= 4f ||
                                 distance <= 7f;
                    if (cross)
                    {
                        pixels[y * 64 + x] = new Color32(12, 14, 20, 255);
                    }

                    if (ring || innerRing || distance <= 5f)
                    {
                        pixels[y * 64 + x] = icon;
                    }
                }
            }

            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false, true)
            {
                name = "TeamPingIconTexture"
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            sprite.name = "TeamPingIcon";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        private Color GetTeamPingColor(MultiplayerTeams.Team team)
        {
            return team == MultiplayerTeams.Team.red ? RedTeamColor : BlueTeamColor;
        }

        /// <summary>
        /// Builds the world marker: a base mesh with a ring and stem, a triangle child at the top
        /// of the stem that UpdateTeamPingMarkers turns toward the camera, and an optional shadow
        /// disc. It starts at scale 0 so the entrance animation grows it.
        /// </summary>
        private void CreateTeamPingWorldMarker(TeamPingMarker ping, Vector3 position, Vector3 normal, Color color)
        {
            Shader shader = Shader.Find("Hidden/Beltevel/TeamPingAlwaysOnTop");
            if (shader == null)
            {
                Debug.LogError("[RadarManager] Can't create world ping: TeamPingAlwaysOnTop shader is unavailable.", this);
                return;
            }

            if (_teamPingMaterial == null)
            {
                _teamPingMaterial = new Material(shader)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                _teamPingMaterial.color = Color.white;
                _teamPingMaterial.renderQueue = 4000;
            }

            if (_teamPingShadowMaterial == null)
            {
                Shader shadowShader = Shader.Find("Hidden/Beltevel/TeamPingSurfaceShadow");
                if (shadowShader == null)
                {
                    if (!_teamPingShadowShaderErrorLogged)
                    {
                        Debug.LogError("[RadarManager] TeamPingSurfaceShadow shader is unavailable.", this);
                        _teamPingShadowShaderErrorLogged = true;
                    }
                }
                else
                {
                    _teamPingShadowMaterial = new Material(shadowShader)
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    _teamPingShadowMaterial.color = Color.black;
                    _teamPingShadowMaterial.renderQueue = 3000;
                }
            }

            GameObject worldObject = new GameObject("TeamPingWorldMarker");
            worldObject.transform.SetPositionAndRotation(position + normal * teamPingSurfaceOffset,
                Quaternion.FromToRotation(Vector3.up, normal));
            worldObject.transform.localScale = Vector3.zero;

            // Half the line width is used as the tube radius: 0.012 gives 0.006 m.
            float clampedLineWidth = Mathf.Max(0.001f, teamPingWorldLineWidth * 0.5f);
            float clampedRadius = Mathf.Max(0.03f, teamPingWorldRadius);
            float clampedHeight = Mathf.Max(0.08f, teamPingWorldHeight);
            float clampedTriangleWidth = Mathf.Max(0.03f, teamPingWorldTriangleWidth);
            float clampedTriangleHeight = Mathf.Max(0.03f, teamPingWorldTriangleHeight);

            // Meshes are built from the first ping's sizes and then shared by all later pings.
            if (_teamPingWorldMesh == null)
            {
                _teamPingWorldMesh = CreateTeamPingBaseMesh(clampedRadius, clampedHeight, clampedLineWidth);
            }

            if (_teamPingTriangleMesh == null)
            {
                _teamPingTriangleMesh = CreateTeamPingTriangleMesh(clampedTriangleWidth, clampedTriangleHeight, clampedLineWidth);
            }

            if (_teamPingShadowMaterial != null)
            {
                if (_teamPingShadowMesh == null)
                {
                    _teamPingShadowMesh = CreateTeamPingShadowMesh(Mathf.Max(0.12f, clampedRadius * 2.2f));
                }

                GameObject shadowObject = new GameObject("TeamPingSurfaceShadow");
                Transform shadowTransform = shadowObject.transform;
                shadowTransform.SetParent(worldObject.transform, false);
                // With a 0.01 offset this is −0.007 locally, so the shadow sits 0.003 m above the
                // surface while the marker sits 0.01 m above it.
                shadowTransform.localPosition = Vector3.up * (-teamPingSurfaceOffset + 0.003f);
                MeshFilter shadowFilter = shadowObject.AddComponent<MeshFilter>();
                shadowFilter.sharedMesh = _teamPingShadowMesh;
                MeshRenderer shadowRenderer = shadowObject.AddComponent<MeshRenderer>();
                shadowRenderer.sharedMaterial = _teamPingShadowMaterial;
                ping.ShadowRenderer = shadowRenderer;
            }

            MeshFilter filter = worldObject.AddComponent<MeshFilter>();
            filter.sharedMesh = _teamPingWorldMesh;
            MeshRenderer renderer = worldObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _teamPingMaterial;

            GameObject triangleObject = new GameObject("TeamPingTriangle");
            Transform triangleTransform = triangleObject.transform;
            triangleTransform.SetParent(worldObject.transform, false);
            triangleTransform.localPosition = Vector3.up * clampedHeight;
            MeshFilter triangleFilter = triangleObject.AddComponent<MeshFilter>();
            triangleFilter.sharedMesh = _teamPingTriangleMesh;
            MeshRenderer triangleRenderer = triangleObject.AddComponent<MeshRenderer>();
            triangleRenderer.sharedMaterial = _teamPingMaterial;

            ping.WorldObject = worldObject;
            ping.Billboard = triangleTransform;
            ping.WorldRenderer = renderer;
            ping.TriangleRenderer = triangleRenderer;
            ApplyTeamPingWorldColor(ping, color);
        }

        /// <summary>
        /// A 32-segment disc: the centre vertex has 0.42 alpha and the rim vertices 0, giving a
        /// soft-edged shadow.
        /// </summary>
        private static Mesh CreateTeamPingShadowMesh(float radius)
        {
            List<Vector3> vertices = new List<Vector3>(33);
            List<Color> colors = new List<Color>(33);
            List<int> triangles = new List<int>(96);

            vertices.Add(Vector3.zero);
            colors.Add(new Color(1f, 1f, 1f, 0.42f));
            const int segments = 32;
            for (int i = 0; i < segments; i++)
            {
                float angle = Mathf.PI * 2f * i / segments;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
                colors.Add(new Color(1f, 1f, 1f, 0f));
                int current = i + 1;
                int next = ((i + 1) % segments) + 1;
                triangles.Add(0);
                triangles.Add(next);
                triangles.Add(current);
            }

            Mesh mesh = new Mesh { name = "TeamPingSurfaceShadowMesh" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A 32-segment ring of tubes at the given radius, plus one vertical tube from the centre
        /// up to the height.
        /// </summary>
        private static Mesh CreateTeamPingBaseMesh(float radius, float height, float lineRadius)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            const int segments = 32;

            for (int i = 0; i < segments; i++)
            {
                float angleA = Mathf.PI * 2f * i / segments;
                float angleB = Mathf.PI * 2f * (i + 1) / segments;
                Vector3 a = new Vector3(Mathf.Cos(angleA) * radius, 0f, Mathf.Sin(angleA) * radius);
                Vector3 b = new Vector3(Mathf.Cos(angleB) * radius, 0f, Mathf.Sin(angleB) * radius);
                AddTeamPingTubeSegment(vertices, triangles, a, b, lineRadius);
            }

            AddTeamPingTubeSegment(vertices, triangles, Vector3.zero, Vector3.up * height, lineRadius);

            return CreateTeamPingMesh("TeamPingBaseMesh", vertices, triangles);
        }

        /// <summary>
        /// A triangle outline in the XY plane with the tip pointing down, made of three tubes.
        /// </summary>
        private static Mesh CreateTeamPingTriangleMesh(float width, float height, float lineRadius)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();

            Vector3 topLeft = new Vector3(-width * 0.5f, height * 0.5f, 0f);
            Vector3 bottom = new Vector3(0f, -height * 0.5f, 0f);
            Vector3 topRight = new Vector3(width * 0.5f, height * 0.5f, 0f);
            AddTeamPingTubeSegment(vertices, triangles, topLeft, bottom, lineRadius);
            AddTeamPingTubeSegment(vertices, triangles, bottom, topRight, lineRadius);
            AddTeamPingTubeSegment(vertices, triangles, topRight, topLeft, lineRadius);

            return CreateTeamPingMesh("TeamPingTriangleMesh", vertices, triangles);
        }

        /// <summary>
        /// Adds an open 8-sided tube, 16 vertices and 48 indices. The reference axis switches to
        /// forward when the segment is nearly vertical, so the cross product does not collapse.
        /// </summary>
        private static void AddTeamPingTubeSegment(List<Vector3> vertices, List<int> triangles,
            Vector3 start, Vector3 end, float radius)
        {
            Vector3 forward = (end - start).normalized;
            Vector3 reference = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) < 0.9f ? Vector3.up : Vector3.forward;
            Vector3 side = Vector3.Cross(forward, reference).normalized;
            Vector3 up = Vector3.Cross(forward, side).normalized;
            const int sides = 8;
            int firstVertex = vertices.Count;

            for (int i = 0; i < sides; i++)
            {
                float angle = Mathf.PI * 2f * i / sides;
                Vector3 offset = (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
                vertices.Add(start + offset);
                vertices.Add(end + offset);
            }

            for (int i = 0; i < sides; i++)
            {
                int currentStart = firstVertex + i * 2;
                int nextStart = firstVertex + ((i + 1) % sides) * 2;
                triangles.Add(currentStart);
                triangles.Add(nextStart);
                triangles.Add(nextStart + 1);
                triangles.Add(currentStart);
                triangles.Add(nextStart + 1);
                triangles.Add(currentStart + 1);
            }
        }

        private static Mesh CreateTeamPingMesh(string meshName, List<Vector3> vertices, List<int> triangles)
        {
            Mesh mesh = new Mesh { name = meshName };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Property blocks tint each ping without changing the shared materials; the shadow is
        /// near-black at 65% of the ping's alpha.
        /// </summary>
        private static void ApplyTeamPingWorldColor(TeamPingMarker ping, Color color)
        {
            if (ping == null || ping.ColorBlock == null)
            {
                return;
            }

            ping.ColorBlock.Clear();
            ping.ColorBlock.SetColor("_Color", color);
            if (ping.WorldRenderer != null)
            {
                ping.WorldRenderer.SetPropertyBlock(ping.ColorBlock);
            }

            if (ping.TriangleRenderer != null)
            {
                ping.TriangleRenderer.SetPropertyBlock(ping.ColorBlock);
            }

            if (ping.ShadowRenderer != null && ping.ShadowColorBlock != null)
            {
                ping.ShadowColorBlock.Clear();
                ping.ShadowColorBlock.SetColor("_Color", new Color(0.015f, 0.018f, 0.025f, color.a * 0.65f));
                ping.ShadowRenderer.SetPropertyBlock(ping.ShadowColorBlock);
            }
        }

        /// <summary>
        /// Iterates backward so expired pings can be removed in place. The entrance lasts 0.22 s
        /// with a slight overshoot; at 0.11 s the scale is 1 − 0.125 + 0.08 ≈ 0.955. Alpha falls
        /// over the final 0.5 s.
        /// </summary>
        private void UpdateTeamPingMarkers()
        {
            Camera pingCamera = Camera.main;
            for (int i = _teamPingMarkers.Count - 1; i >= 0; i--)
            {
                TeamPingMarker ping = _teamPingMarkers[i];
                float remaining = ping.ExpiresAt - Time.unscaledTime;
                if (remaining <= 0f)
                {
                    DestroyTeamPingMarker(ping);
                    _teamPingMarkers.RemoveAt(i);
                    continue;
                }

                if (ping.MapImage == null)
                {
                    continue;
                }

                float entrance = Mathf.Clamp01((Time.unscaledTime - ping.CreatedAt) / 0.22f);
                float eased = 1f - Mathf.Pow(1f - entrance, 3f) + Mathf.Sin(entrance * Mathf.PI) * 0.08f;
                if (ping.WorldObject != null)
                {
                    ping.WorldObject.transform.localScale = Vector3.one * eased;
                }

                if (ping.MapImage != null)
                {
                    float pulse = 1f + Mathf.Sin((Time.unscaledTime - ping.CreatedAt) * 4f) * 0.06f;
                    ping.MapImage.rectTransform.localScale = Vector3.one * (eased * pulse);
                }

                Color color = GetTeamPingColor(ping.Team);
                color.a = Mathf.Clamp01(remaining / 0.5f);
                ApplyTeamPingWorldColor(ping, color);

                if (ping.Billboard != null && pingCamera != null)
                {
                    // The triangle is turned toward the camera around the surface normal, so it
                    // faces the viewer while staying upright on the surface.
                    Vector3 toCamera = Vector3.ProjectOnPlane(pingCamera.transform.position - ping.Position, ping.SurfaceNormal);
                    if (toCamera.sqrMagnitude > 0.001f)
                    {
                        ping.Billboard.rotation = Quaternion.LookRotation(toCamera.normalized, ping.SurfaceNormal);
                    }
                }

                RectTransform mapParent = isFullMapMode ? _fullMapTransform : _miniMapTransform;
                // Minimap icons are hidden while no player is bound; the full map shows them
                // regardless.
                if (mapParent == null || (!isFullMapMode && !hasLocalPlayer))
                {
                    ping.MapImage.gameObject.SetActive(false);
                }
                else
                {
                    if (ping.MapImage.rectTransform.parent != mapParent)
                    {
                        ping.MapImage.rectTransform.SetParent(mapParent, false);
                    }

                    ping.MapImage.gameObject.SetActive(true);
                    float size = isFullMapMode ? 22f : 14f;
                    ping.MapImage.rectTransform.sizeDelta = new Vector2(size, size);
                    ping.MapImage.rectTransform.anchoredPosition = isFullMapMode
                        ? MapWorldToFullRadar(ping.Position)
                        : MapWorldToLocalRadar(ping.Position);
                    ping.MapImage.color = color;
                }
            }
        }

        /// <summary>
        /// Destroys the ping's map icon and world object; callers remove the list entry themselves.
        /// </summary>
        private static void DestroyTeamPingMarker(TeamPingMarker ping)
        {
            if (ping == null)
            {
                return;
            }

            if (ping.MapImage != null)
            {
                UnityEngine.Object.Destroy(ping.MapImage.gameObject);
            }

            if (ping.WorldObject != null)
            {
                UnityEngine.Object.Destroy(ping.WorldObject);
            }
        }

        /// <summary>
        /// Also forgets the per-sender cooldown times.
        /// </summary>
        private void ClearTeamPingMarkers()
        {
            for (int i = 0; i < _teamPingMarkers.Count; i++)
            {
                DestroyTeamPingMarker(_teamPingMarkers[i]);
            }

            _teamPingMarkers.Clear();
            _lastTeamPingAt.Clear();
        }

        /// <summary>
        /// Removes the click entry, and destroys the EventTrigger only when this component added it
        /// and no other entries remain; then it frees the generated ping assets.
        /// </summary>
        private void OnDestroy()
        {
            ClearRadar();
            ClearTeamPingMarkers();
            if (_fullMapEventTrigger != null && _fullMapClickEntry != null)
            {
                _fullMapClickEntry.callback.RemoveListener(OnFullMapPointerClick);
                _fullMapEventTrigger.triggers.Remove(_fullMapClickEntry);
                if (_ownsFullMapEventTrigger && _fullMapEventTrigger.triggers.Count == 0)
                {
                    Destroy(_fullMapEventTrigger);
                }
            }

            if (_teamPingMaterial != null)
            {
                Destroy(_teamPingMaterial);
            }

            if (_teamPingShadowMaterial != null)
            {
                Destroy(_teamPingShadowMaterial);
            }

            if (_teamPingWorldMesh != null)
            {
                Destroy(_teamPingWorldMesh);
            }

            if (_teamPingTriangleMesh != null)
            {
                Destroy(_teamPingTriangleMesh);
            }

            if (_teamPingShadowMesh != null)
            {
                Destroy(_teamPingShadowMesh);
            }

            if (_teamPingSprite != null)
            {
                Destroy(_teamPingSprite);
            }

            if (_teamPingTexture != null)
            {
                Destroy(_teamPingTexture);
            }
        }
        #endregion

        #region Utility Functions
        /// <summary>
        /// A "userId" prefix decides first; a seat that matches neither prefix and has a negative
        /// ID is not a server bot, and otherwise the nickname prefix decides.
        /// </summary>
        private static bool IsServerBotPlayer(MultiplayerPlayer player)
        {
            if (player == null)
            {
                return false;
            }

            if (player.CustomProperties != null
                && player.CustomProperties.TryGetValue("userId", out object uidObj))
            {
                string uid = uidObj?.ToString() ?? "";
                if (uid.StartsWith("__srv_bot_", StringComparison.Ordinal))
                {
                    return true;
                }

                if (uid.StartsWith("__cli_bot_", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            if (player.ID < 0)
            {
                return false;
            }

            string name = player.NickName ?? "";
            return name.StartsWith("BOT_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for a client-side (offline / CREATE_BOT) bot seat, even when the classic
        /// BOT_ nickname + userId signals are missing.
        /// </summary>
        private static bool IsClientBotPlayer(MultiplayerPlayer player)
        {
            if (player == null)
            {
                return false;
            }

            // Premade/offline bots use negative Photon-style ids.
            if (player.ID < 0)
            {
                return true;
            }

            if (player.CustomProperties != null
                && player.CustomProperties.TryGetValue("isBot", out object isBotObj))
            {
                if (isBotObj is bool flag)
                {
                    return flag;
                }

                // Non-bool values count as true only for the texts "True", "true" and "1".
                string text = isBotObj?.ToString();
                return text == "True" || text == "true" || text == "1";
            }

            return false;
        }

        /// <summary>
        /// Finds a player's object in this order: the tag object, then network objects owned by the
        /// player, then, at most every 0.3 s per player, a scene scan of player views and client
        /// bots. Each match is cached back into TagObject.
        /// </summary>
        private static GameObject ResolveRadarPlayerObject(MultiplayerPlayer player)
        {
            if (player == null)
            {
                return null;
            }

            GameObject tagObj = player.TagObject as GameObject;
            if (tagObj != null && tagObj.activeInHierarchy)
            {
                return tagObj;
            }

            foreach (GameObject netObj in MultiplayerNetwork.networkObjects.Values)
            {
                if (netObj == null || !netObj.activeInHierarchy)
                {
                    continue;
                }

                NetworkView view = netObj.GetComponent<NetworkView>()
                    ?? netObj.GetComponentInChildren<NetworkView>();
                if (view != null && view.ownerId == player.ID)
                {
                    player.TagObject = netObj;
                    return netObj;
                }
            }

            // Throttle heavy resolve — repeated FindObjectsByType every frame tanks FPS (esp. Quest).
            float now = Time.unscaledTime;
            if (_resolveRetryAt.TryGetValue(player.ID, out float nextRetry) && now < nextRetry)
            {
                return null;
            }

            _resolveRetryAt[player.ID] = now + 0.3f;

            NetworkView[] views = FindObjectsByType<NetworkView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (NetworkView view in views)
            {
                if (view == null || !view.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (view.ownerId != player.ID || !IsPlayerPhotonView(view))
                {
                    continue;
                }

                player.TagObject = view.gameObject;
                return view.gameObject;
            }

            // DM/client bots live on local-only seats; they appear on radar but never own NetworkViews.
            ClientBotController[] clientBots = FindObjectsByType<ClientBotController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < clientBots.Length; i++)
            {
                ClientBotController bot = clientBots[i];
                if (bot == null || !bot.gameObject.activeInHierarchy || bot.BotPlayerId != player.ID)
                {
                    continue;
                }

                player.TagObject = bot.gameObject;
                return bot.gameObject;
            }

            return null;
        }

        /// <summary>
        /// Expects at least six hex digits once "#" is removed; shorter input makes Substring
        /// throw.
        /// </summary>
        private UnityEngine.Color HexToColor(string hex)
        {
            hex = hex.Replace("#", "");
            byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        #endregion

        #region Nested Types
        /// <summary>
        /// Pairs a roster player with its resolved object for one UpdateRadarView pass.
        /// </summary>
        private struct RadarPlayerEntry
        {
            public MultiplayerPlayer Player;
            public GameObject Object;

            public RadarPlayerEntry(MultiplayerPlayer player, GameObject playerObject)
            {
                Player = player;
                Object = playerObject;
            }
        }

        /// <summary>
        /// Times are in unscaled seconds; Billboard is the triangle child that is turned toward the
        /// camera.
        /// </summary>
        private sealed class TeamPingMarker
        {
            public MultiplayerTeams.Team Team;
            public Vector3 Position;
            public float CreatedAt;
            public float ExpiresAt;
            public Image MapImage;
            public GameObject WorldObject;
            public Transform Billboard;
            public Renderer WorldRenderer;
            public Renderer TriangleRenderer;
            public Renderer ShadowRenderer;
            public MaterialPropertyBlock ColorBlock;
            public MaterialPropertyBlock ShadowColorBlock;
            public Vector3 SurfaceNormal;
        }

        /// <summary>
        /// Source zone plus its tinted rectangle and optional site icon for each view; any of them
        /// may be null.
        /// </summary>
        private sealed class RadarZoneOverlay
        {
            public Component Source;
            public RectTransform MiniRect;
            public Image MiniImage;
            public RectTransform FullRect;
            public Image FullImage;
            public RectTransform MiniSiteMarkerRect;
            public Image MiniSiteMarkerImage;
            public RectTransform FullSiteMarkerRect;
            public Image FullSiteMarkerImage;
        }

        /// <summary>
        /// Value type, so every change must be stored back into _enemyVisStates.
        /// </summary>
        private struct EnemyRadarVisState
        {
            public bool lostMode;
            public bool hasBeenSeen;
            public Vector3 frozenPos;
            public float lostSince;
            public float invisibleStreak;
        }

        /// <summary>
        /// Time is the Time.time at which the enemy entered lost mode; Position is the frozen world
        /// position.
        /// </summary>
        private struct PlayerRadarMetadata
        {
            public MultiplayerTeams.Team Team;
            public float Time;
            public Vector3 Position;
        }
        #endregion
    }
}
