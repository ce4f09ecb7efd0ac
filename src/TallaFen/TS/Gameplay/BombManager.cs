/*
 * Client-side controller for a bomb game mode. It keeps one active instance, listens for spawn,
 * respawn and disable events while enabled, and after each enable waits until the room and the
 * matching map scene are ready before it opens the team spawn menu. Bomb and phase timers count
 * down server millisecond snapshots with unscaled client time, and fall back to an absolute
 * explode time or the GameManager round clock. Server phase strings decide lobby or mid-match
 * behaviour: money resets, whether a late joiner waits as a spectator, and how controls lock on
 * spawn. On respawn in matchmaking rooms it can pick the smaller team, and the spawn loadout is
 * granted one frame after spawning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Controls;
using TallaFen.TS.Player;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.UI;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Клиентский контроллер режима Bomb Mode.
    /// </summary>
    public partial class BombManager : MonoBehaviour
    {
        /// <summary>
        /// Sentinel carrier values; both are negative.
        /// </summary>
        public const int BomberCarrierNotInitialized = -2;
        public const int BomberCarrierOnGround = -1;
        public const float BombDetonationSec = 40.0f;

        [SerializeField] private AudioClip bombPlantSound;
        [SerializeField] private AudioClip bombDefuseSound;
        [SerializeField] private AudioClip bombExplodeSound;
        [SerializeField] private AudioClip bombPickupSound;
        [SerializeField] private AudioClip bombPlantingSound;
        [Tooltip("Финиш дефьюза (defuse_kit_finish): 1-2 клипа, слышно всем (2D глобально).")]
        [SerializeField] private AudioClip[] bombDefuseKitFinishSounds;
        [Tooltip("Клик при старте дефьюза — 3D, слышно всем рядом (и локально, и по сети).")]
        [SerializeField] private AudioClip bombDefuseClickSound;
        [Tooltip("Голос при нажатии дефьюза (\"DEFUSING\") — ТОЛЬКО локально, проигрывается через раз (анти-спам).")]
        [SerializeField] private AudioClip bombDefusePressSound;
        [SerializeField] private AudioClip[] bombBeepSounds;
        [Tooltip("Писк при удержании планта (на каждый таймкод из bombEnterCueSeconds)")]
        [SerializeField] private AudioClip bombEnterSound;

        [Tooltip("Префаб GameObject с PlantedBombController (+ PlantedBombVisual на дочернем объекте). НЕ GameTypeHolder!")]
        [SerializeField] private GameObject plantedBombWorldPrefab;
        [SerializeField] private GameObject bombExplodeVFX;
        [SerializeField] private BombExplosionDamageProfile explosionDamageProfile;

        private float _plantHoldAccumulated;
        private float _plantCommitAccumulated;
        private float _defuseHoldAccumulated;
        private bool _wasHoldingPlant;
        /// <summary>
        /// _wasHoldingPlant is what IsPlantingBomb reports.
        /// </summary>
        private bool _wasHoldingDefuse;

        private bool _awaitingDefuseResult;
        private float _defuseRequestSentAt;
        /// <summary>
        /// These bot-defuse fields are static, so every BombManager instance shares them.
        /// </summary>
        private static float _activeBotDefuseHold;
        private static bool _activeBotDefuseStarted;

        private float _lastPlantErrorLogTime;
        private bool _plantAttackWasHeld;
        private float _nextBombPlantDiagTime;
        private bool _serverFreezeFlag;
        private bool _adminFreezeFlag;

        private int _beepStepIndex;
        private float _beepIntervalCountdown;

        private float _phaseMsLeftSnapshotAt;
        private float _bombMsLeftSnapshotAt;
        private float _syncTimersAt;
        private BombModeUIController _cachedBombUi;
        private float _cachedBombUiAt;
        private bool _lastMovementLockMove;
        private bool _hasServerLobbyFields;
        private bool _mvpBlockingRespawn;
        private bool _pendingWeaponDropsClear;
        private string _pendingRespawnReason;
        private bool _roundEndLoadoutCaptured;
        private Coroutine _mvpRoutine;
        private Coroutine _grantSpawnLoadoutRoutine;
        private Coroutine _plantEnterCueRoutine;
        private bool _nextSpawnIsRoundStartMinimal;
        private bool _nextSpawnIsDeathRespawn;
        private AudioSource _localAudioSource;
        private PlantedBombController _plantedBomb;
        private string _pendingRoundWinnerSide;
        private long _bombExplodeAtUtcMs;
        private AudioSource _beepAudioSource;
        private AudioSource _plantingHoldAudio;
        private bool _plantingSoundPlayedThisHold;
        private string _lastRespawnEventKey;
        private float _lastRespawnEventAt;
        private bool _suppressBombDefer;
        private bool _pendingBombPlanted;
        /// <summary>
        /// Static, so the late-join spectator flag is not lost when Instance moves to another
        /// BombManager.
        /// </summary>
        private static bool _localAwaitingFreezeAfterMidRoundJoin;
        private Vector3 _pendingPlantedPos;
        private float _pendingPlantYaw;
        private long _pendingExplodeAtMs;
        private string _pendingPlanterUserId;
        /// <summary>
        /// Static zone cache shared by all instances; BombZoneCacheSec is a number of seconds.
        /// </summary>
        private static List<BombZone> _cachedBombZones;
        private static float _cachedBombZonesAt;
        private const float BombZoneCacheSec = 2.5f;

        /// <summary>
        /// Set in Awake unless the manager belongs to a non-primary GameManager, taken in OnEnable
        /// only when empty, and handed to another live BombManager in OnDestroy.
        /// </summary>
        public static BombManager Instance { get; private set; }

        public Vector3 LastExplosionCenter { get; private set; }
        public float LastVictimExplosionDistance { get; private set; }
        public long PhaseEndsAtUtcMs { get; private set; }
        public int ServerPlayersInRoom { get; private set; }
        public bool ServerMatchReady { get; private set; }
        public int BombTickMsLeft { get; private set; }
        /// <summary>Точка в мире после планта.</summary>
        public Vector3 LastPlantedWorldPos { get; private set; }
        public string LastPlanterUserId { get; private set; }
        public string CarrierUserId { get; private set; }
        public bool IsDefuseLock { get; private set; }
        public float DefuseStartTime { get; private set; }
        public int ActiveBotDefuserId => _activeBotDefuserId;

        public bool IsPlantingBomb => _wasHoldingPlant;
        public float SoundVolume => soundVolume;
        public float PlantedBombWorldPitchX => plantedBombWorldPitchX;

        /// <summary>
        /// Pitch is applied around X and the player's yaw around Y, with no roll, so the bomb's
        /// heading follows the planter's facing.
        /// </summary>
        public static Quaternion GetPlantedBombRotation(float playerYaw, float pitchX)
        {
            return Quaternion.Euler(pitchX, playerYaw, 0f);
        }

        /// <summary>
        /// Returns 0 whenever GameManager reports no planted bomb. A non-negative snapshot is
        /// preferred and counted down with unscaled time, so pausing or timeScale does not stretch
        /// it. Example: a snapshot of 30000 ms taken at unscaledTime 100 gives 30 - 5.5 = 24.5 s at
        /// 105.5. Without a snapshot the absolute UTC explode time is compared with the wall clock.
        /// If neither exists, or time has run out, the result is 0.
        /// </summary>
        public float GetBombSecondsLeft()
        {
            if (GameManager.instance == null || !GameManager.instance.IsBombPlanted)
                return 0f;
            if (_bombMsLeftSnapshot >= 0L)
            {
                float clientMs = (Time.unscaledTime - _bombMsLeftSnapshotAt) * 1000f;
                return Mathf.Max(0f, (_bombMsLeftSnapshot - clientMs) / 1000f);
            }

            if (_bombExplodeAtUtcMs > 0L)
            {
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return Mathf.Max(0f, (_bombExplodeAtUtcMs - nowMs) / 1000f);
            }

            return 0f;
        }

        /// <summary>
        /// Same countdown as GetBombSecondsLeft, applied to the phase snapshot. Without a snapshot
        /// it uses GameManager.RoundTimeLeft, and with no GameManager it returns 0.
        /// </summary>
        public float GetPhaseSecondsLeft()
        {
            if (_phaseMsLeftSnapshot >= 0L)
            {
                float clientMs = (Time.unscaledTime - _phaseMsLeftSnapshotAt) * 1000f;
                return Mathf.Max(0f, (_phaseMsLeftSnapshot - clientMs) / 1000f);
            }

            if (GameManager.instance != null)
                return GameManager.instance.RoundTimeLeft;
            return 0f;
        }

        private void ClearBombTimerSnapshots()
        {
            // -1 means no snapshot, so GetBombSecondsLeft falls back to the absolute explode time.
            _bombMsLeftSnapshot = -1L;
            BombTickMsLeft = 0;
        }

        private void ClearPhaseTimerSnapshots()
        {
            // -1 makes GetPhaseSecondsLeft use the GameManager round clock.
            _phaseMsLeftSnapshot = -1L;
        }

        protected virtual void Awake()
        {
            // A BombManager under a GameManager other than the primary one returns early, without
            // claiming Instance and without creating its audio source.
            GameManager ownerGm = GetComponentInParent<GameManager>();
            if (ownerGm != null && GameManager.instance != null && ownerGm != GameManager.instance)
                return;

            Instance = this;

            Ensure2DAudioSource();
        }

        /// <summary>
        /// Reuses an AudioSource already on the object or adds one. It is then set up as 2D
        /// (spatialBlend 0) at full volume with playOnAwake off, so local UI sounds play without
        /// distance falloff.
        /// </summary>
        private void Ensure2DAudioSource()
        {
            if (_localAudioSource == null || !_localAudioSource)
                _localAudioSource = GetComponent<AudioSource>();

            if (_localAudioSource == null || !_localAudioSource)
                _localAudioSource = gameObject.AddComponent<AudioSource>();
            if (_localAudioSource == null)
                return;

            _localAudioSource.playOnAwake = false;
            _localAudioSource.spatialBlend = 0f;
            _localAudioSource.rolloffMode = AudioRolloffMode.Linear;
            _localAudioSource.volume = 1f;
        }

        public AudioClip GetExplodeClipForWorld()
        {
            return bombExplodeSound;
        }

        public AudioClip GetDefuseClipForWorld()
        {
            return bombDefuseSound;
        }

        protected virtual void OnDestroy()
        {
            // Only the current Instance hands off. The replacement is the first other BombManager
            // found, and FindObjectsSortMode.None gives no particular order.
            if (Instance != this)
                return;

            Instance = null;
            BombManager[] remaining = FindObjectsByType<BombManager>(FindObjectsSortMode.None);
            for (int i = 0; i < remaining.Length; i++)
            {
                if (remaining[i] != null && remaining[i] != this)
                {
                    Instance = remaining[i];
                    break;
                }
            }
        }

        protected virtual void OnEnable()
        {
            // Does not take over an existing Instance. The three subscriptions here are removed in
            // both OnDisable and DisableBombGameType.
            if (Instance == null)
                Instance = this;
            Debug.Log("[fix_room][BombManager] OnEnable scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " inRoom=" + MultiplayerNetwork.inRoom);
            EventManager.StartListening("OnPlayerSpawn", HandlePlayerSpawn);
            EventManager.StartListening("OnPlayerRespawn", HandlePlayerRespawn);
            EventManager.StartListening("DisableGameType", DisableBombGameType);
            // Restarts the readiness wait on every enable.
            StartCoroutine(WaitForInGameUIAndBombLobby());
        }

        protected virtual void OnDisable()
        {
            EventManager.StopListening("OnPlayerSpawn", HandlePlayerSpawn);
            EventManager.StopListening("OnPlayerRespawn", HandlePlayerRespawn);
            EventManager.StopListening("DisableGameType", DisableBombGameType);

            // Unfreezes controls so the local player is not left frozen once this manager stops
            // driving the phase locks.
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.FreezePlayerControls = false;
                PlayerInputManager.instance.FreezeMovementOnly = false;
            }
        }

        /// <summary>
        /// Unsubscribes and unfreezes controls, then sets enabled to false, which also runs
        /// OnDisable and repeats the same steps.
        /// </summary>
        private void DisableBombGameType()
        {
            EventManager.StopListening("OnPlayerSpawn", HandlePlayerSpawn);
            EventManager.StopListening("OnPlayerRespawn", HandlePlayerRespawn);
            EventManager.StopListening("DisableGameType", DisableBombGameType);

            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.FreezePlayerControls = false;
                PlayerInputManager.instance.FreezeMovementOnly = false;
            }
            enabled = false;
        }

        public bool IsMvpBlockingRespawn => _mvpBlockingRespawn;
        public void DeferWeaponDropsClear() => _pendingWeaponDropsClear = true;

        public void FlushPendingWeaponDropsClear()
        {
            // The flag is reset before the clear runs, so one deferral leads to at most one
            // ClearAllDrops.
            if (!_pendingWeaponDropsClear)
                return;
            _pendingWeaponDropsClear = false;
            WeaponDropManager.Instance?.ClearAllDrops();
        }

        /// <summary>
        /// Two bounded waits measured with scaled Time.deltaTime: up to about 5 s for InGameUI,
        /// then up to about 15 s for room and scene readiness. The second wait runs even if the UI
        /// never appeared. Each failure is logged and stops the routine.
        /// </summary>
        private IEnumerator WaitForInGameUIAndBombLobby()
        {
            float timeout = 0f;
            while (InGameUI.instance == null && timeout < 5f)
            {
                timeout += Time.deltaTime;
                yield return null;
            }

            timeout = 0f;
            while (timeout < 15f && !IsBombModeStartReady())
            {
                timeout += Time.deltaTime;
                yield return null;
            }

            if (InGameUI.instance == null)
            {
                Debug.LogError("[fix_room][BombManager] InGameUI.instance не появился — спавн-меню BM не отложить.");
                yield break;
            }

            if (!IsBombModeStartReady())
            {
                Debug.LogError("[fix_room][BombManager] старт отложен: mapReady=" + IsBombMapSceneReady()
                    + " inRoom=" + MultiplayerNetwork.inRoom
                    + " loading=" + GameManager.instance?.IsMapLoadingScreenActive()
                    + " scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                yield break;
            }

            // Runs the deferred lobby menu before the GameManager spawn-menu check.
            TryApplyDeferredBombLobbyUi();
            GameManager.instance?.EnsureTeamSpawnMenuAfterMapLoad();
        }

        private static bool IsBombMapSceneReady()
        {
            if (GameManager.instance == null || GameManager.instance.CurrentMap == null)
                return false;
            // The active scene must match the map name, ignoring case, so a still-loading or
            // earlier scene is not treated as ready.
            return string.Equals(
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                GameManager.instance.CurrentMap.MapName,
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBombModeStartReady()
        {
            return MultiplayerNetwork.inRoom && IsBombMapSceneReady();
        }

        private void TryApplyDeferredBombLobbyUi()
        {
            // Exceptions are logged and not rethrown, so a UI failure cannot break the enable
            // flow.
            try
            {
                // The spawn menu opens only in bomb mode, outside matchmaking rooms, when there is
                // no team yet, when the player is not parked until freeze, and when the menu is
                // not already open.
                if (!IsActiveBombGameType())
                    return;
                if (GameManager.instance == null || InGameUI.instance == null)
                    return;
                if (InGameUI.IsMatchmakingRoom())
                    return;
                if (GameManager.instance.HasTeam)
                    return;
                if (IsAwaitingFreezeSpawnAfterTeamPick())
                    return;
                if (InGameUI.instance.TDMSpawnMenu != null && InGameUI.instance.TDMSpawnMenu.activeSelf)
                    return;

                GameManager.instance.EnsureGameTypeHolderActive();

                if (GameManager.instance.SceneCamera != null)
                    GameManager.instance.SceneCamera.SetActive(true);
                if (InGameUI.instance.Paused)
                    InGameUI.instance.ResumeGame();
                InGameUI.instance.EnableChatInputfield(false);
                if (InGameUI.instance.TDMSpawnMenu != null)
                    InGameUI.instance.TDMSpawnMenu.SetActive(true);
                if (InGameUI.instance.DMSpawnMenu != null)
                    InGameUI.instance.DMSpawnMenu.SetActive(false);
                if (InGameUI.instance.ServerInfoPanel != null)
                    InGameUI.instance.ServerInfoPanel.SetActive(false);
                // Unlocks the cursor so the team menu can be clicked.
                GameManager.instance.SetCursorLock(false);
                InGameUI.instance.InitializeTDMSpawnMenu();
                GameManager.instance.ReconcileAudioListeners();
                InGameUI.instance.LevelFadeIn();
                Debug.Log("[BombManager] TryApplyDeferredBombLobbyUi: отложенное открытие спавн-меню (InGameUI был готов позже InitGameType).");
            }
            catch (Exception ex)
            {
                Debug.LogError("[BombManager] TryApplyDeferredBombLobbyUi: " + ex.Message);
            }
        }

        private static bool IsActiveBombGameType()
        {
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null)
                return false;
            var name = GameManager.instance.CurrentGameType.GameTypeLoadName;
            // Exactly these three load names count as the bomb game type.
            return name == "BM" || name == "BMNO" || name == "BombMode";
        }

        /// <summary>Лобби или разминка.</summary>
        public bool IsBombLobbyPhase()
        {
            // Before any server phase is known, it falls back to the solo lobby check or
            // GameManager warmup. After that, only waiting, warmup and warmup_countdown count as
            // lobby, ignoring case.
            if (string.IsNullOrEmpty(ServerPhase))
                return IsSoloBmLobby() || (GameManager.instance != null && GameManager.instance.IsWarmup);
            return string.Equals(ServerPhase, "waiting", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ServerPhase, "warmup", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ServerPhase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Матч-фаза на сервере.</summary>
        private static bool IsMidMatchBombPhase(string phase)
        {
            // Null or empty is not mid-match. Freeze counts here, even though the lobby checks
            // exclude it.
            if (string.IsNullOrEmpty(phase))
                return false;
            return string.Equals(phase, "active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "freeze", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "round_end", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Set by EnterMidRoundJoinSpectator and cleared only through
        /// ClearAwaitingFreezeSpawnAfterMidRoundJoin.
        /// </summary>
        public static bool IsAwaitingFreezeSpawnAfterMidRoundJoin() => _localAwaitingFreezeAfterMidRoundJoin;

        public static void MarkAwaitingFreezeSpawnAfterMidRoundJoin()
        {
            _localAwaitingFreezeAfterMidRoundJoin = true;
        }

        public static void ClearAwaitingFreezeSpawnAfterMidRoundJoin()
        {
            _localAwaitingFreezeAfterMidRoundJoin = false;
        }

        public static void EnterMidRoundJoinSpectator()
        {
            if (GameManager.instance == null)
                return;
            // HasTeam true with IsAlive false makes IsAwaitingFreezeSpawnAfterTeamPick rely on
            // ShouldDeferMidRoundSpawn, and makes TryApplyDeferredBombLobbyUi leave the team menu
            // closed.
            GameManager.instance.HasTeam = true;
            GameManager.instance.IsAlive = false;
            if (GameManager.instance.SceneCamera != null)
                GameManager.instance.SceneCamera.SetActive(false);
            // Marks the player as waiting for freeze before any spectator UI is built, so UI code
            // that reads the flag already sees it.
            MarkAwaitingFreezeSpawnAfterMidRoundJoin();
            BombModeUIController.SuppressLocalSpectatorView();
            if (InGameUI.instance != null)
            {
                InGameUI.instance.PrepareBmMidRoundSpectatorHud();
                InGameUI.instance.SuppressSpawnMenusForMatchEnd();
            }
            BombModeUIController.Resolve()?.BeginSpectatorMode(false, true);
            GameManager.instance?.ReconcileAudioListeners();
            ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
        }

        /// <summary>
        /// The checks run in order: a lobby phase never defers; an MVP block always defers; active
        /// and round_end defer. Freeze falls through to GameManager.IsKnownBmMidRoundCombatPhase,
        /// which is also the answer when there is no instance or the game type is not bomb.
        /// Example: phase "freeze" with no MVP block returns whatever GameManager reports.
        /// </summary>
        public static bool ShouldDeferMidRoundSpawn()
        {
            BombManager bm = Instance;
            if (bm != null && IsActiveBombGameType())
            {
                if (bm.IsBombLobbyPhase())
                    return false;
                if (bm.IsMvpBlockingRespawn)
                    return true;
                string lp = bm.ServerPhase ?? "";
                if (string.Equals(lp, "active", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(lp, "round_end", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return GameManager.IsKnownBmMidRoundCombatPhase();
        }

        public static bool IsAwaitingFreezeSpawnAfterTeamPick()
        {
            // True only for a local player in bomb mode who has a team, is dead, and whose spawn
            // is currently deferred.
            if (GameManager.instance == null || !IsActiveBombGameType())
                return false;
            if (!GameManager.instance.HasTeam || GameManager.instance.IsAlive)
                return false;
            return ShouldDeferMidRoundSpawn();
        }

        private bool IsWarmupCountdownPhase()
        {
            // Compares ServerPhase with warmup_countdown, ignoring case.
            return string.Equals(ServerPhase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);
        }

        private void ApplyPhaseEconomy(string phase, string prevPhase)
        {
            if (GameManager.instance == null)
                return;
            // A null previous phase is not a lobby phase, so the first lobby phase after none also
            // resets the scoreboard.
            bool inLobby = IsLobbyPhase(phase);
            bool wasLobby = IsLobbyPhase(prevPhase);
            if (inLobby)
            {
                // In every lobby phase, money is set to WarmupMoney on each call.
                GameManager.instance.PlayerMoney = GameManager.instance.WarmupMoney;
                ScoreboardPlayerStats.SyncLocalPlayerStats();
                if (!wasLobby)
                    InGameUI.instance?.ResetBombMatchScoreboard();
            }
            if (string.Equals(phase, "freeze", StringComparison.OrdinalIgnoreCase))
            {
                // Start money is granted only when freeze follows a lobby phase. Example:
                // warmup_countdown to freeze sets StartMoney, while round_end to freeze leaves
                // money unchanged.
                bool matchStart = string.Equals(prevPhase, "warmup_countdown", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(prevPhase, "warmup", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(prevPhase, "waiting", StringComparison.OrdinalIgnoreCase);
                if (matchStart)
                    ApplyMatchStartMoney(-1);
            }
        }

        private static bool IsLobbyPhase(string phase)
        {
            return string.Equals(phase, "waiting", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "warmup", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);
        }

        public void ApplyMatchStartMoney(int matchMoneyFromServer)
        {
            if (GameManager.instance == null)
                return;
            // Any negative value means the local StartMoney is used. A server value of 0 is used
            // as given and sets money to 0.
            int amount = matchMoneyFromServer >= 0 ? matchMoneyFromServer : GameManager.instance.StartMoney;
            GameManager.instance.PlayerMoney = amount;
            ScoreboardPlayerStats.SyncLocalPlayerStats();
            BmDiag.Log("economy_start", "match start money=$" + amount);
        }

        private void HandlePlayerRespawn()
        {
            if (!IsActiveBombGameType() || GameManager.instance == null)
                return;

            GameObject myPlayer = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            PlayerStats myStats = myPlayer != null ? myPlayer.GetComponent<PlayerStats>() : null;
            // A living player who is neither respawning after death nor starting a round with the
            // minimal loadout only gets an ammo refill and is not respawned.
            bool instantRefill = myPlayer != null && myStats != null && myStats.isAlive
                && !_nextSpawnIsDeathRespawn && !_nextSpawnIsRoundStartMinimal;
            if (instantRefill)
            {
                var wm = myPlayer.GetComponent<PlayerWeaponManager>();
                if (wm != null)
                    RefillAmmoOnInventory(wm);
                return;
            }

            // Team "none" tries the matchmaking auto-assign first. If that fails, the deferred
            // team menu is shown instead of spawning.
            string team = GameManager.instance.CurrentTeam.ToString();
            if (string.Equals(team, "none", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryAutoAssignLocalBombTeamForMatchmaking())
                {
                    GameManager.instance.ShowDeferredTeamSpawnMenuIfNeeded();
                    return;
                }
                team = GameManager.instance.CurrentTeam.ToString();
            }
            if (string.Equals(team, "none", StringComparison.OrdinalIgnoreCase))
                return;

            // Mid-round, a player with a team becomes a spectator until a later spawn instead of
            // appearing in the fight.
            if (ShouldDeferMidRoundSpawn())
            {
                EnterMidRoundJoinSpectator();
                return;
            }

            GameManager.instance.SpawnPlayer(team);
        }

        private void HandlePlayerSpawn()
        {
            if (!IsActiveBombGameType())
                return;
            if (InGameUI.instance == null || GameManager.instance == null || PlayerInputManager.instance == null)
                return;

            // Action locks are cleared first, so nothing held from the previous life carries into
            // the new one.
            ClearLocalBombActionLocksOnSpawn();

            // Spawn menus are hidden only outside lobby phases.
            if (!IsBombLobbyPhase())
            {
                if (InGameUI.instance.TDMSpawnMenu != null)
                    InGameUI.instance.TDMSpawnMenu.SetActive(false);
                if (InGameUI.instance.DMSpawnMenu != null)
                    InGameUI.instance.DMSpawnMenu.SetActive(false);
            }
            if (InGameUI.instance.ServerInfoPanel != null)
                InGameUI.instance.ServerInfoPanel.SetActive(false);
            if (InGameUI.instance.TimerScoreHolder != null)
                InGameUI.instance.SetTimerScoreHolderVisible(true);

            BombModeUIController.Resolve()?.OnLocalPlayerHudSpawn();

            GameManager.instance.IsAlive = true;
            GameManager.instance.HasTeam = true;
            InGameUI.instance.CanPause = true;
            InGameUI.instance.SetPlayerHudDeathMode(false);
            InGameUI.instance.ApplySharedCombatControlsAfterSpawn();
            // The team comes from the network player and becomes none when that player is missing,
            // which also sets the health colours.
            GameManager.instance.CurrentTeam = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.GetTeam() : MultiplayerTeams.Team.none;
            InGameUI.instance.SetTeamHealthColors(GameManager.instance.CurrentTeam);

            // In lobby phases controls are fully free. Otherwise ApplyPhaseMovementLock receives
            // whether the phase is freeze.
            bool freeze = string.Equals(ServerPhase, "freeze", StringComparison.OrdinalIgnoreCase);
            if (IsBombLobbyPhase())
            {
                PlayerInputManager.instance.FreezePlayerControls = false;
                PlayerInputManager.instance.FreezeMovementOnly = false;
            }
            else
            {
                ApplyPhaseMovementLock(freeze, ServerPhase);
            }
            // The cursor is locked only when play is live: not paused, not in freeze, and not in a
            // lobby phase.
            if (!InGameUI.instance.Paused && !freeze && !IsBombLobbyPhase())
                GameManager.instance.SetCursorLock(true);

            // Restarting the coroutine means several spawns within one frame grant the loadout
            // only once.
            if (_grantSpawnLoadoutRoutine != null)
                StopCoroutine(_grantSpawnLoadoutRoutine);
            _grantSpawnLoadoutRoutine = StartCoroutine(GrantSpawnLoadoutNextFrame());
        }

        private IEnumerator GrantSpawnLoadoutNextFrame()
        {
            // Waits one frame after the spawn event before granting the loadout.
            yield return null;
            // The handle is cleared before the checks, so a later spawn can start a new grant.
            _grantSpawnLoadoutRoutine = null;
            GameObject playerObj = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            PlayerStats stats = playerObj != null ? playerObj.GetComponent<PlayerStats>() : null;
            // No loadout is given if the player is missing, dead or at zero health by the next
            // frame.
            if (stats == null || !stats.isAlive || stats.PlayerHealth <= 0)
                yield break;
            GrantSpawnLoadout();
        }

        private bool TryAutoAssignLocalBombTeamForMatchmaking()
        {
            if (!IsActiveBombGameType() || MultiplayerNetwork.player == null)
                return false;
            if (!InGameUI.IsMatchmakingRoom())
                return false;

            // Works only in matchmaking rooms in bomb mode. An existing red or blue team is copied
            // into GameManager without being reported to the server.
            MultiplayerTeams.Team existing = MultiplayerNetwork.player.GetTeam();
            if (existing == MultiplayerTeams.Team.red || existing == MultiplayerTeams.Team.blue)
            {
                if (GameManager.instance != null)
                {
                    GameManager.instance.CurrentTeam = existing;
                    GameManager.instance.HasTeam = true;
                }
                return true;
            }

            int red = 0;
            int blue = 0;
            // Counts red and blue across the player list. Players with any other team are not
            // counted.
            if (MultiplayerNetwork.playerList != null)
            {
                foreach (MultiplayerPlayer p in MultiplayerNetwork.playerList)
                {
                    if (p == null)
                        continue;
                    MultiplayerTeams.Team t = p.GetTeam();
                    if (t == MultiplayerTeams.Team.red)
                        red++;
                    else if (t == MultiplayerTeams.Team.blue)
                        blue++;
                }
            }

            // The smaller team is chosen, and a tie is broken 50/50. Example: red 3, blue 2 picks
            // blue; red 2, blue 2 picks either at random.
            MultiplayerTeams.Team pick = red == blue
                ? (UnityEngine.Random.value < 0.5f ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue)
                : (red < blue ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue);

            MultiplayerNetwork.player.SetTeam(pick);
            if (GameManager.instance != null)
            {
                GameManager.instance.CurrentTeam = pick;
                GameManager.instance.HasTeam = true;
            }
            // The server receives the lowercase key "red" or "blue".
            string teamKey = pick == MultiplayerTeams.Team.red ? "red" : "blue";
            GameManager.instance?.ReportTeamToGameServer(teamKey);
            Debug.Log("[BM/MM] auto-assigned local team=" + pick + " (red=" + red + ", blue=" + blue + ")");
            return true;
        }
    }
}
