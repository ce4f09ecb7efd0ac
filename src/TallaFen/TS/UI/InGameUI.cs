/*
 * Holds the scene references and runtime state for the in-match interface: the spectator panel,
 * the team scoreboards, the end-game panel, pause, chat, killfeed, hitmarkers and the Battle Pass
 * quest list. Awake sets the static instance first, then adds helper components, subscribes to
 * unread-chat changes, builds four 2D audio sources and one entry pool per team, and prepares the
 * killfeed before the GameManager flushes its pending entries. Most HUD properties forward to the
 * PlayerHUDPanelUI, resolving it on every access and giving null when it is not found. The quest
 * HUD may defer its setup to a coroutine that polls for a shared template and then calls the
 * initializer again.
 */
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Pool;
using System.Collections;
using UnityEngine.EventSystems;
using Newtonsoft.Json;
using RectTransform = UnityEngine.RectTransform;
using Cursor = UnityEngine.Cursor;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Notifications;
using MultiplayerTeams = TallaFen.TS.Multiplayer.MultiplayerTeams;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        [Tooltip("Выключенная панель с компонентом SpectatorPlayerPanel.")]
        public GameObject SpectatorPlayerPanelObject;
        /// <summary>
        /// Filled lazily by ResolveSpectatorPlayerPanel from SpectatorPlayerPanelObject, never from
        /// a scene reference of its own.
        /// </summary>
        SpectatorPlayerPanel spectatorPlayerPanel;
        /// <summary>
        /// These four sources are created on a child object in Awake and are null before Awake has
        /// run.
        /// </summary>
        AudioSource victoryAudioSource;
        AudioSource mvpAudioSource;
        AudioSource flybyAudioSource;
        AudioSource endgameMusicAudioSource;
        /// <summary>
        /// Drops the cache when the panel object is unassigned so no stale component is kept.
        /// Otherwise it looks up the component only while the cache is empty, so a failed lookup is
        /// tried again on the next call.
        /// </summary>
        void ResolveSpectatorPlayerPanel()
        {
            if (SpectatorPlayerPanelObject == null)
            {
                spectatorPlayerPanel = null;
                return;
            }
            if (spectatorPlayerPanel == null)
                spectatorPlayerPanel = SpectatorPlayerPanelObject.GetComponent<SpectatorPlayerPanel>();
        }

        /// <summary>Показывает панель только для выбранного игрока в spectator.</summary>
        public void SetSpectatorPlayerPanel(PlayerStats target, bool visible)
        {
            // Resolving first means the component is cached before visibility is decided, even
            // when this call hides the panel.
            ResolveSpectatorPlayerPanel();
            if (SpectatorPlayerPanelObject == null) return;
            // A request to show is overridden once the match has ended or the end-game flow is
            // running. For example, visible=true with MatchEnded=true becomes false, so the panel
            // is deactivated and SetTarget is skipped.
            if (visible && GameManager.instance != null
                && (GameManager.instance.MatchEnded || IsMatchEndFlowActive()))
                visible = false;
            // SetActive runs only when the state actually changes, so repeated calls with the same
            // value do not toggle the object.
            if (SpectatorPlayerPanelObject.activeSelf != visible)
                SpectatorPlayerPanelObject.SetActive(visible);
            // The target is pushed only when the panel is shown. A hide call leaves the previous
            // target on the component.
            if (visible && spectatorPlayerPanel != null)
                spectatorPlayerPanel.SetTarget(target);
        }

        /// <summary>
        /// Does nothing when no SpectatorPlayerPanel component can be resolved, so callers need no
        /// null check of their own.
        /// </summary>
        public void SetSpectatorPlayerPanelNavigation(bool interactable)
        {
            ResolveSpectatorPlayerPanel();
            if (spectatorPlayerPanel == null) return;
            spectatorPlayerPanel.SetNavigationInteractable(interactable);
        }

        /// <summary>
        /// Set in Awake; with more than one InGameUI, the last one to wake wins.
        /// </summary>
        public static InGameUI instance;

        public bool ShowScoreBoard;
        bool _scoreboardDirty;
        bool _killerPresentationPending;
        public GameObject TDMSpawnMenu;
        public GameObject[] TeamScoreTexts;
        public Text RedTeamScoreText;
        public Text BlueTeamScoreText;
        public GameObject TeamScoreBoardPanel;
        public Transform BlueTeamScoreBoardPanel;
        public Transform RedTeamScoreBoardPanel;
        public GameObject BlueTeamScoreBoardEntry;
        public GameObject RedTeamScoreBoardEntry;
        public GameObject TDMScoreBoard_Remake;
        public Transform TDMScoreBoard_CT_Container;
        public Transform TDMScoreBoard_T_Container;
        public GameObject PrefabPlayerSpawnCT;
        public GameObject PrefabPlayerSpawnT;
        public Text TDMScoreBoardTeamCTText;
        public Text TDMScoreBoardTeamTText;
        public Text TDMScoreBoardMapModeText;
        public Text TDMScoreBoardRegionText;
        public GameObject DMSpawnMenu;
        public Text WelcomeText;
        public GameObject DeathMatchScoreBoardPanel;
        public Text GameTypeNameText;
        public Transform DeatMatchScoreBoardEntryAnchor;
        public GameObject DeathMatchScoreBoardEntry;

        /// <summary>
        /// Returns null when the instance was never set or its Unity object has been destroyed.
        /// This works because Unity's overloaded comparison treats a destroyed object as equal to
        /// null.
        /// </summary>
        public static InGameUI GetActiveInstance()
        {
            if (instance == null) return null;
            if (!instance) { instance = null; return null; }
            return instance;
        }

        #region --- PlayerHUDPanelUI (перенесённое HUD в сцене InGameUICanvas/PlayerHUDPanel) ---
        [SerializeField]
        private PlayerHUDPanelUI playerHUDPanelUI;
        bool playerHUDPanelMissingLogged;

        /// <summary>
        /// Each forwarding property below calls ResolvePlayerHUDPanel on every read and yields null
        /// when no panel resolves, so callers must check each returned element.
        /// </summary>
        public GameObject KillerInfoPanel => ResolveKillerPanel()?.gameObject;
        public GameObject PlayerHUDPanel => ResolvePlayerHUDPanel()?.gameObject;
        public GameObject RadarView => ResolvePlayerHUDPanel()?.RadarView;
        public GameObject Player_Stats_Panel => ResolvePlayerHUDPanel()?.PlayerVitalsPanel;
        public RadarManager RadarManager => ResolvePlayerHUDPanel()?.RadarManager;
        public RawImage FullMapRawImage => ResolvePlayerHUDPanel()?.FullMapRawImage;
        public GameObject WeaponsSwipePanel => ResolvePlayerHUDPanel()?.WeaponsSwipePanel;
        public GameObject GrenadeSwipePanel => ResolvePlayerHUDPanel()?.GrenadeSwipePanel;
        public GameObject WeaponAmmoPanel => ResolvePlayerHUDPanel()?.WeaponAmmoPanel;
        public GameObject GrenadeSelectArea => ResolvePlayerHUDPanel()?.GrenadeSelectArea;
        public GameObject ChangeWeaponRoll => ResolvePlayerHUDPanel()?.ChangeWeaponRoll;
        public Image CurrentWeaponIcon => ResolvePlayerHUDPanel()?.CurrentWeaponIcon;
        public Image CurrentWeaponRarityColor => ResolvePlayerHUDPanel()?.CurrentWeaponRarityColor;
        public Text AmmoCountText => ResolvePlayerHUDPanel()?.AmmoCountText;
        public Text ClipsCountText => ResolvePlayerHUDPanel()?.ClipsCountText;
        public Transform AmmoContainer => ResolvePlayerHUDPanel()?.AmmoContainer;

        /// <summary>
        /// The setter writes through to the HUD panel and silently drops the value when no panel is
        /// resolved, so a later get can return null even after a set.
        /// </summary>
        public GameObject AmmoPrefab
        {
            get
            {
                return ResolvePlayerHUDPanel()?.AmmoPrefab;
            }
            set
            {
                var panel = ResolvePlayerHUDPanel();
                if (panel != null) panel.AmmoPrefab = value;
            }
        }

        public WeaponWheelSlotUI[] weaponWheelSlots => ResolvePlayerHUDPanel()?.WeaponWheelSlots;
        public GameObject GrenadeHudRoot => ResolvePlayerHUDPanel()?.GrenadeHudRoot;
        public Image CurrentGrenadeIcon => ResolvePlayerHUDPanel()?.CurrentGrenadeIcon;
        public GameObject Crosshair => ResolvePlayerHUDPanel()?.Crosshair;
        public GameObject AimingReticle => ResolvePlayerHUDPanel()?.AimingReticle;
        public GameObject TimerScoreHolder => ResolvePlayerHUDPanel()?.TimerScoreHolder;
        public GameObject TimerHolder => ResolvePlayerHUDPanel()?.TimerHolder;
        public GameObject TimerScorePanel => ResolvePlayerHUDPanel()?.TimerScorePanel;
        public Text IngameTimerText => ResolvePlayerHUDPanel()?.IngameTimerText;
        public const float PlayerHudDeathAlpha = 0f;
        CanvasGroup _playerHudCombatCanvasGroup;
        public Text PlayerUseText;
        MvpPanelUI MvpPanelView => ResolvePlayerHUDPanel()?.MvpPanelUI;
        public ProgressViewUI ProgressView => ResolvePlayerHUDPanel()?.ProgressViewUI;

        /// <summary>
        /// Each MVP accessor goes through MvpPanelView, which resolves the HUD panel again, and
        /// gives null when either the panel or its MVP view is missing.
        /// </summary>
        public GameObject MVPPanel => MvpPanelView != null ? MvpPanelView.gameObject : null;
        public Text MVPWinnerTeamText => MvpPanelView != null ? MvpPanelView.WinnerTeamText : null;
        public Text MVPPlayerText => MvpPanelView != null ? MvpPanelView.PlayerText : null;
        public Image MVPPlayerAvatarImage => MvpPanelView != null ? MvpPanelView.PlayerAvatarImage : null;
        public Image MVPTeamColorImage => MvpPanelView != null ? MvpPanelView.TeamColorImage : null;
        #endregion

        [Tooltip("Оставшееся HP после взрыва бомбы: 0 = мёртв/подрыв под ногами, 1 = без урона.")]
        public Slider BombDamageRemainingSlider;
        [Tooltip("Красная картинка/плашка с альфа-миганием после взрыва бомбы.")]
        public Image BombDamageFlashImage;

        float _bombDamageHudLastExplosionTime;
        Vector3 _bombDamageHudCenter;
        float _bombDamageHudCurrentValue;
        float _bombDamageHudCurrentAlpha;

        [Tooltip("Панель godmode после спавна. Привязать корень UI.")]
        public GameObject SpawnProtectionPanel;
        [Tooltip("Картинка-кольцо отсчёта (Image или RectTransform). Крутится 360°→0 за время защиты.")]
        public RectTransform SpawnProtectionCountdownImage;
        public Image SpawnProtectionCountdownFill;

        float _spawnProtectionHudEndTime;
        float _spawnProtectionHudDuration;
        #region --- Swipe System Variables ---
        private int lastAmmoCount = 0;
        private const int MAX_AMMO_DISPLAY = 5;
        bool isSwipeActive = false;
        const float MIN_SWIPE_DISTANCE = 50f;
        float swipePressTime = 0f;
        const float LONG_PRESS_DURATION = 0.4f;
        bool wheelMenuOpened = false;
        bool isGrenadeSwipeActive = false;
        bool grenadeWheelMenuOpened = false;
        bool grenadeWheelMode = false;
        float grenadeSwipePressTime = 0f;
        #endregion

        #region --- End Game UI ---
        public GameObject EndGamePanel;
        private const float MvpPanelImageAlpha = 0.34117648f;
        IEnumerator mvpPanelCoroutine;
        Coroutine _mvpAvatarCoroutine;
        public Text CTVictoryText;
        public Text TVictoryText;
        [Tooltip("Включается при победе красных (T / террористы)")]
        public GameObject RedTeamVictoryObject;
        [Tooltip("Включается при победе синих (CT / спецназ)")]
        public GameObject BlueTeamVictoryObject;
        #endregion

        #region --- Server Info UI ---
        public GameObject ServerInfoPanel;
        public Text ServerNameText;
        public Text ServerGameTypeText;
        public Text CurrentMapText;
        #endregion

        #region --- Pause Menu UI ---
        public GameObject PauseMenuPanel;
        [SerializeField]
        private PauseMenuPanelBindings pauseMenuBindings;
        public bool Paused;
        public bool CanPause;
        #endregion

        #region --- Killfeed UI ---
        public GameObject KillfeedPanel;
        public GameObject KillfeedEntryPrefab;
        public Transform KillfeedContainer;
        const float KillfeedDuplicateWindowSeconds = 2.5f;
        const float KillfeedEventDuplicateWindowSeconds = 300f;

        RectTransform _killfeedPinnedHost;
        bool _killfeedEntryTemplatePrepared;
        #endregion

        #region --- Join / leave chat ---
        /// <summary>
        /// Besides debouncing, this 10-second value is also the time limit for
        /// WaitForBattlePassQuestHudTemplate and DelayedGameTypeCheck below, so changing it changes
        /// those waits too.
        /// </summary>
        const float JoinLeaveChatDebounceSec = 10f;
        #endregion

        #region --- Chat UI ---
        public GameObject ChatPanel;
        public InputField ChatInputfield;
        public bool WasTyping;
        #endregion

        #region --- Hitmarker UI ---
        public Image Hitmarker;
        public Image HitmarkerKill;
        public Image Hitscreen;
        public Transform CenterHitMarker;
        public Image HitMarkerOnMe;

        Coroutine currentHitmarkerCoroutine;
        #endregion

        #region --- Минимальное управление хитмаркером ---
        bool isHitmarkerTracking = false;
        #endregion

        #region --- Other UI ---
        public Image LevelFadeInImage;
        public Text FPSText;
        #endregion

        #region --- Simple Chat UI ---
        public GameObject ChatPanelSimple;
        public Button OpenChatButton;
        public GameObject ChatInputPanel;
        public InputField ChatInputField;
        public Button SendChatButton;
        public Button CloseChatButton;
        public Button ChatGlobalButton;
        public Button ChatTeamButton;
        public Image ChatGlobalButtonImage;
        public Image ChatTeamButtonImage;
        public Text ChatGlobalButtonText;
        public Text ChatTeamButtonText;
        public Transform ChatPlayersContent;
        public GameObject ChatRowViewPrefab;
        #endregion

        #region --- Аим и подбор (мобильный переправляемый HUD) ---
        [Header("Controls re-port / layered HUD (Clash-style layout)")]
        public Button AimButton;

        Button cachedLegacyAimButton;
        CanvasGroup cachedLegacyAimCanvasGroup;
        FixedButton cachedLegacyAimFixedButton;

        public Button WeaponPickupButton;
        public Image WeaponPickupIcon;
        public Button WeaponDropButton;
        public Button DefuseButton;
        public Button GrenadeButton;

        [Header("OVERLAY STACK (Hud Base < Controls < Pause). Привязать клоны InGameUICanvas/*Canvas*.")]
        [Tooltip("Корневой Canvas InGameUICanvas (привязать из сцены). sortingOrder = Hud Base.")]
        public Canvas ingameRootCanvas;
        [Tooltip("Canvas на ChatInputPanel (если отдельный). Иначе найдётся автоматически.")]
        public Canvas chatPanelCanvas;
        [Tooltip("Canvas на TDMScoreBoard_Remake (если отдельный override).")]
        public Canvas scoreboardRemakeCanvas;
        [Tooltip("Canvas на EndGamePanel (если отдельный override).")]
        public Canvas endGamePanelCanvas;
        #endregion
        #region --- NEW 2027 Images ---
        public RawImage GrenadeHitImage;

        [Tooltip("Flash: белый blend на весь экран при ослеплении")]
        public RawImage FlashBlindBlendImage;

        [Tooltip("Полноэкранный RawImage обморожения Санты; альфа показывает оставшуюся степень заморозки.")]
        public RawImage New2027SantaFreezeOverlay;
        #endregion

        #region --- Shop Integration ---
        [Header("SHOP INTEGRATION")]
        public Button ShopOpenButton;
        #endregion

        #region --- Chat UI ссылки (вынесены из Resources.Load) ---
        [Header("CHAT UI REFERENCES")]
        public Transform ChatHistoryContent;      // Content в GlobalChatHistoryPanel
        public GameObject ChatEntryPrefab;               // ChatEntryPlayers2027
        public GameObject ChatHistoryEntryPrefab;        // ChatHistoryEntryPlayer
        #endregion

        #region --- Player Preview ссылки (вынесены из Resources.Load) ---
        [Header("PLAYER PREVIEW REFERENCES")]
        public Transform PlayerPreviewContainerRed;   // PlayerPreviewContainer2027Red → PlayerList/Viewport/Content
        public Transform PlayerPreviewContainerBlue;  // PlayerPreviewContainer2027Blue → PlayerList/Viewport/Content
        public Sprite DeadPlayerSprite;                // dead2027
        public Sprite DefaultPlayerAvatarSprite;
        public PlayerPreviewCard originalCard;        // PlayerPreviewCard2027
        private bool _playerListSynced;
        private bool _refreshPending;
        #endregion

        #region --- Spawn Menu System ---
        public Transform ContainerRedTeamSpawn;   // Content в RedTeamPanel
        public Transform ContainerBlueTeamSpawn;  // Content в BlueTeamPanel
        public Slider RedTeamSlider;              // RedTeamSlider
        public Slider BlueTeamSlider;             // BlueTeamSlider
        public Image PlayerModelImageCT;          // ImageCT
        public Image PlayerModelImageT;           // ImageT
        public PlayerSpawnTemplate RedTeamPlayerTemplate;  // 2027RedTeamPanel
        public PlayerSpawnTemplate BlueTeamPlayerTemplate; // 2027BlueTeamPanel

        private GameObject redTeamTemplateOriginal;   // ОРИГИНАЛ красного для клонирования
        private GameObject blueTeamTemplateOriginal;  // ОРИГИНАЛ синего для клонирования

        private float spawnMenuOpenTime = 0f;
        private bool autoAssignStarted = false;
        /// <summary>После первого клика/выбора до перезагрузки меню в состоянии «выбор команды» повторно не действуем.</summary>
        private bool _spawnTeamPickLocked;
        private bool _leaveGameInProgress;
        private const float TIME_BEFORE_AUTO_ASSIGN = 4.5f;
        private const float AUTO_ASSIGN_DURATION = 3f;
        private Coroutine autoAssignCoroutine;
        private float lastChatRowsRefreshTime;
        private const float CHAT_ROWS_REFRESH_INTERVAL = 0.5f;
        private const float CHAT_RGB_REFRESH_INTERVAL = 0.07f;
        private float lastRgbChatRefreshTime;
        private Coroutine chatPanelFadeCoroutine;
        private Coroutine pausePanelFadeCoroutine;
        private UnityStandardAssets.ImageEffects.BlurOptimized pauseBlurEffect;
        private Camera pauseBlurCamera;
        private bool pauseBlurRequested;
        private bool gameplayBackgroundBlurRequested;
        private Coroutine pauseBlurRetryCoroutine;
        private Canvas pauseSidebarCanvas;
        private Coroutine pauseMainPanelFadeCoroutine;
        private CanvasGroup pauseMainPanelCanvasGroup;
        private bool pauseSidebarVisibleBeforeCustomization;
        private bool pauseOverlayPanelsStateCaptured;
        private bool battlePassPanelWasVisibleBeforeOverlay;
        private bool battlePassQuestContainerWasVisibleBeforeOverlay;
        private bool wasHudActiveBeforePause;
        private bool wasPauseInputPressed;
        private bool ignorePauseInputUntilRelease;
        private float pauseInputBlockedUntilTime;
        private const int PauseBlurDownsample = 2;
        private const float PauseBlurSize = 8.46f;
        private const int PauseBlurIterations = 3;
        #endregion
        #region --- Chat System Enums and Variables ---
        ChatChannel activeChatChannel = ChatChannel.Global;
        #endregion
        /// <summary>
        /// Both pools are built in Awake. Until then they are null.
        /// </summary>
        ObjectPool<GameObject> redTeamEntriesPool;
        ObjectPool<GameObject> blueTeamEntriesPool;
        private float lastScoreboardUpdate = 0f;
        private bool isScoreboardVisible = false;
        private CanvasGroup scoreboardCanvasGroup;
        private float lastPreviewCardsRefreshTime = 0f;
        private const float PREVIEW_CARDS_REFRESH_INTERVAL = 0.5f;

        /// <summary>Интервал в реальном времени для HP/armor/patron/money и прочих сетевых полей в TDM-табло с кэшами _mc_tsp.</summary>
        float _nextScoreboardStatsSyncTime;

        private TDM cachedTDMInstance;
        private bool tdmInstanceSearched;
        private float nextFpsUpdateTime;
        private const float FpsUpdateInterval = 0.25f;
        private const string ShowFpsPrefKey = "ShowFPSCounter";
        private PlayerWeapon cachedCurrentWeapon;
        private bool cachedRarityHasAuthoritativeSkinState;
        private float lastWeaponHUDUpdateTime;
        private const float WEAPON_HUD_UPDATE_INTERVAL = 0.1f;
        private PlayerStats cachedLocalPlayerStats;
        private float lastLocalPlayerStatsCacheTime;
        private const float LOCAL_PLAYER_STATS_CACHE_INTERVAL = 0.5f;
        private const string SPAWN_CARD_CACHE_PREFIX = "spawn_";
        private const int MAX_MEMORY_CACHE_SIZE = 50;

        [Header("END GAME - БЕЗ ЭФФЕКТОВ!")]
        public EndGameResultsPanel endGameResultsPanel;

        [Tooltip("Завершить матч (только мастер-клиент → game-server)")]
        public Button endMatchButton;
        [SerializeField]
        Transform battlePassQuestContainer;

        [SerializeField]
        GameObject battlePassQuestTemplate;

        EndGameResultsPanel _endGameChatListener;
        Coroutine _battlePassQuestHudTemplateWait;
        BattlePassInGameQuestListUI _battlePassQuestList;
        MultiplayerTeams.Team winnerTeam;
        int _endGameMvpUserId;
        bool _scoreboardPinnedToEndGame;
        Transform _tdmScoreboardOriginalParent;
        Coroutine _endGameAutoTabCoroutine;
        bool _matchEndFlowActive;
        Coroutine _fadeInEndGameCoroutine;
        Coroutine _spawnMenuDelayedCoroutine;
        Camera cachedCamera;
        private float lastHitmarkerUpdateTime = 0f;
        const float HITMARKER_UPDATE_INTERVAL = 0.033f;
        Coroutine _flashBlindRoutine;
        bool _mobileDefuseHeld;
        bool _deathHudLayoutActive;
        bool _timerScoreWasVisibleBeforePause;
        bool _killerPanelWasVisibleBeforePause;

        public bool UseControlsSceneBridge => useControlsSceneBridge;
        /// <summary>
        /// An assigned panel whose parent is inactive counts as closed, because activeInHierarchy
        /// rather than activeSelf is tested.
        /// </summary>
        public bool IsChatInputOpen =>
            ChatInputPanel != null && ChatInputPanel.activeInHierarchy;

        public int GetControlsSortOrder()
        {
            return controlsSortOrder;
        }

        public int GetHudBaseSortOrder()
        {
            return hudBaseSortOrder;
        }

        /// <summary>
        /// Places the fade one step above the HUD base when possible, but otherwise just under
        /// pause. For example, hudBase 0 and pause 100 give max(1, 99) = 99. With hudBase 10 and
        /// pause 10 it gives max(11, 9) = 11, so the HUD-base rule wins over staying below pause.
        /// </summary>
        public int GetStalkerTransitionFadeSortOrder()
        {
            return Mathf.Max(hudBaseSortOrder + 1, pauseSortOrder - 1);
        }

        public int PausePanelSortOrder => pauseSortOrder;

        /// <summary>
        /// Runs from Awake and again from WaitForBattlePassQuestHudTemplate. It needs the
        /// container, reuses or adds the quest list component, and takes the template from the
        /// serialized field or the shared static one. Initialize runs only once a template exists;
        /// otherwise at most one wait coroutine is started and the method returns early.
        /// </summary>
        private void InitializeBattlePassQuestHud()
        {
            // Without a container nothing is created, and no wait is started either.
            if (battlePassQuestContainer == null)
            {
                Debug.LogError("[InGameUI] Battle Pass quest HUD is missing its container.", this);
                return;
            }

            // The component is reused if one is already present, so the second pass from the
            // coroutine does not add a duplicate.
            _battlePassQuestList = GetComponent<BattlePassInGameQuestListUI>();
            if (_battlePassQuestList == null)
            {
                _battlePassQuestList = gameObject.AddComponent<BattlePassInGameQuestListUI>();
            }
            // The container is handed over before the template check, so it is set even when
            // Initialize has to wait.
            _battlePassQuestList.SetContainer(battlePassQuestContainer);

            // Falls back to the template shared by the Battle Pass panel controller when none is
            // serialized here.
            if (battlePassQuestTemplate == null)
                battlePassQuestTemplate = BattlePassPanelController.SharedQuestItemTemplate;
            if (battlePassQuestTemplate == null)
            {
                // The stored handle ensures that repeated calls during a wait do not start
                // parallel coroutines.
                if (_battlePassQuestHudTemplateWait == null)
                    _battlePassQuestHudTemplateWait = StartCoroutine(WaitForBattlePassQuestHudTemplate());
                return;
            }

            _battlePassQuestList.Initialize(battlePassQuestContainer, battlePassQuestTemplate);
        }

        /// <summary>
        /// Polls once per frame for the shared template until it appears or the deadline passes. On
        /// success it calls InitializeBattlePassQuestHud again, which now finds the template and
        /// initializes the list.
        /// </summary>
        private System.Collections.IEnumerator WaitForBattlePassQuestHudTemplate()
        {
            // realtimeSinceStartup ignores Time.timeScale, so the 10-second limit still expires
            // while gameplay time is stopped.
            var deadline = Time.realtimeSinceStartup + JoinLeaveChatDebounceSec;
            while (battlePassQuestTemplate == null && Time.realtimeSinceStartup < deadline)
            {
                battlePassQuestTemplate = BattlePassPanelController.SharedQuestItemTemplate;
                if (battlePassQuestTemplate != null)
                    break;
                yield return null;
            }

            // The handle is cleared on both outcomes, so a later InitializeBattlePassQuestHud call
            // can start a fresh wait after a timeout.
            _battlePassQuestHudTemplateWait = null;
            if (battlePassQuestTemplate == null)
            {
                Debug.LogError("[InGameUI] Battle Pass quest HUD could not find its shared card template after waiting. Ensure the Battle Pass tasks panel initializes successfully in the menu scene.", this);
                yield break;
            }

            InitializeBattlePassQuestHud();
        }

        /// <summary>
        /// instance is assigned before anything else, so components added further down, whose Awake
        /// runs during AddComponent on an active object, can already reach InGameUI.instance.
        /// </summary>
        void Awake()
        {
            instance = this;

            // A missing timer holder is only logged, and Awake carries on with the rest of the
            // setup.
            if (ResolvePlayerHUDPanel()?.TimerScoreHolderUI == null)
            {
                Debug.LogError("[InGameUI] PlayerHUDPanelUI.TimerScoreHolderUI is not assigned.", this);
            }

            if (Hitmarker != null)
            {
                // Captures the scene-authored hitmarker color before any runtime tinting changes
                // it.
                _hitmarkerDefaultColor = Hitmarker.color;
            }

            // ДЕФОЛТНЫЕ ЗНАЧЕНИЯ - БЕЗ РЕСУРСОВ
            if (DefaultPlayerAvatarSprite == null)
                DefaultPlayerAvatarSprite = UnifiedImageCache.GetDefaultAvatarSprite();

            // The bridge and the buy-zone gate are added only when absent, so a prefab that
            // already carries them keeps its configured copies.
            if (GetComponent<InGameUISceneBridge>() == null)
            {
                gameObject.AddComponent<InGameUISceneBridge>();
            }

            ResolveCanvasLayerReferences();
            InitializePauseSidebar();
            // Removing before adding keeps at most one registration of this handler on the static
            // event.
            ChatUnreadStore.OnChanged -= RefreshPauseMessageUnread;
            ChatUnreadStore.OnChanged += RefreshPauseMessageUnread;
            // An immediate refresh shows the current unread state without waiting for the next
            // change event.
            RefreshPauseMessageUnread();
            if (GetComponent<BmBuyZoneShopGate>() == null)
                gameObject.AddComponent<BmBuyZoneShopGate>();

            InitializeBattlePassQuestHud();

            // The four sources share one child object. playOnAwake false keeps them silent until
            // played, and spatialBlend 0 makes them fully 2D, so listener position does not affect
            // volume.
            GameObject audioObject = new GameObject("EndGameAudioSources");
            audioObject.transform.SetParent(transform);

            victoryAudioSource = audioObject.AddComponent<AudioSource>();
            victoryAudioSource.playOnAwake = false;
            victoryAudioSource.spatialBlend = 0f;

            mvpAudioSource = audioObject.AddComponent<AudioSource>();
            mvpAudioSource.playOnAwake = false;
            mvpAudioSource.spatialBlend = 0f;

            flybyAudioSource = audioObject.AddComponent<AudioSource>();
            flybyAudioSource.playOnAwake = false;
            flybyAudioSource.spatialBlend = 0f;

            endgameMusicAudioSource = audioObject.AddComponent<AudioSource>();
            endgameMusicAudioSource.playOnAwake = false;
            endgameMusicAudioSource.spatialBlend = 0f;

            // The create lambdas read the prefab and panel fields when the pool grows, not at
            // Awake. Get activates and Release deactivates an entry. collectionCheck makes a
            // double release throw. Once 20 inactive entries are held, further releases destroy
            // the object instead of keeping it.
            redTeamEntriesPool = new ObjectPool<GameObject>(
                createFunc: () => Instantiate(RedTeamScoreBoardEntry, RedTeamScoreBoardPanel),
                actionOnGet: obj => obj.SetActive(true),
                actionOnRelease: obj => obj.SetActive(false),
                actionOnDestroy: obj => Destroy(obj),
                collectionCheck: true,
                defaultCapacity: 10,
                maxSize: 20
            );

            blueTeamEntriesPool = new ObjectPool<GameObject>(
                createFunc: () => Instantiate(BlueTeamScoreBoardEntry, BlueTeamScoreBoardPanel),
                actionOnGet: obj => obj.SetActive(true),
                actionOnRelease: obj => obj.SetActive(false),
                actionOnDestroy: obj => Destroy(obj),
                collectionCheck: true,
                defaultCapacity: 10,
                maxSize: 20
            );

            // The killfeed template and host are set up before the GameManager flushes pending
            // killfeed entries, and this order is kept here.
            PrepareKillfeedEntryPrefabTemplate();
            EnsureKillfeedHostOutsideHud();
            GameManager.FlushPendingKillfeedEntries();

            // Awake expects TeamScoreBoardPanel to be assigned, because accessing it unassigned
            // throws. A CanvasGroup is added when none exists, so scoreboardCanvasGroup is
            // non-null after this point.
            scoreboardCanvasGroup = TeamScoreBoardPanel.GetComponent<CanvasGroup>();
            if (scoreboardCanvasGroup == null)
            {
                scoreboardCanvasGroup = TeamScoreBoardPanel.AddComponent<CanvasGroup>();
            }

            DisableRaycastForScoreboard();
        }

        /// <summary>
        /// Turns off raycastTarget on the Graphics under TDMScoreBoard_Remake so the scoreboard
        /// overlay does not catch pointer or touch input. GetComponentsInChildren without
        /// includeInactive only reaches objects active at call time, so Graphics under inactive
        /// children keep their setting.
        /// </summary>
        void DisableRaycastForScoreboard()
        {
            if (TDMScoreBoard_Remake == null)
                return;

            Graphic[] graphics = TDMScoreBoard_Remake.GetComponentsInChildren<Graphic>();

            foreach (var graphic in graphics)
            {
                graphic.raycastTarget = false;
            }

            Debug.Log($"[UI] Отключен Raycast Target для {graphics.Length} элементов в TDMScoreBoard_Remake");
        }
        /// <summary>
        /// Waits until the client is in a room and the GameManager exists, or until the time limit
        /// passes, then logs the mode for the "BM" and "TDM" load names. Any other mode logs
        /// nothing.
        /// </summary>
        private IEnumerator DelayedGameTypeCheck()
        {
            float timeout = 0f;
            while ((!MultiplayerNetwork.inRoom || GameManager.instance == null) && timeout < JoinLeaveChatDebounceSec)
            {
                // This counts scaled Time.deltaTime, unlike the realtime deadline above. While
                // Time.timeScale is 0 the counter does not advance, and the loop keeps waiting.
                timeout += Time.deltaTime;
                yield return null;
            }

            // The null-conditional check covers a GameManager that is still missing after the
            // timeout; in that case nothing is logged.
            if (GameManager.instance?.CurrentGameType != null)
            {
                if (GameManager.instance.CurrentGameType.GameTypeLoadName == "BM")
                {
                    Debug.Log("Bomb Mode активирован");
                }
                else if (GameManager.instance.CurrentGameType.GameTypeLoadName == "TDM")
                {
                    Debug.Log("Team DeathMatch активирован");
                }
            }
        }
    }
}
