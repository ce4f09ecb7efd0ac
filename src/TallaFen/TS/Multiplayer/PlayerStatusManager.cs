using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;
using UnityEngine.UI;
using UnityEngine.Video;
using System;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.UI;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;
using UnityEngine.Networking;
using TallaFen.TS.Items;

namespace TallaFen.TS.Multiplayer
{
/// <summary>
/// Singleton: Awake keeps the first instance alive across scenes and destroys the whole GameObject
/// of any later one, so serialized references on a duplicate prefab are never used.
/// </summary>
public class PlayerStatusManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake and cleared in OnDestroy only when the destroyed object is this one.
    /// Static helpers test it and fall back to PlayerPrefs or do nothing when it is null.
    /// </summary>
    public static PlayerStatusManager Instance;
    /// <summary>
    /// Channels are byte values divided by 255 to get Unity's 0..1 range; for example 142 / 255 ≈
    /// 0.557 red.
    /// </summary>
    public static readonly Color DefaultOnlineColor = new Color(142f / 255f,175f / 255f, 57f / 255f);

    /// <summary>
    /// Read in Awake and by the static MasterVolume and MusicVolume properties when no instance
    /// exists; both default to 1 when absent.
    /// </summary>
    public const string MasterVolumePrefKey = "MasterVolume";
    public const string MusicVolumePrefKey = "MusicVolume";

    /// <summary>
    /// Resolves the singleton in three steps: return the live Instance, else adopt any existing
    /// component in the scene (inactive ones included), else create a new GameObject.
    /// </summary>
    public static PlayerStatusManager EnsureExists()
    {
        if ((UnityEngine.Object)Instance != (UnityEngine.Object)null)
            return Instance;

        // FindObjectsInactive.Include lets a disabled prefab instance be adopted instead of
        // creating a second manager beside it.
        var found = UnityEngine.Object.FindAnyObjectByType<PlayerStatusManager>(UnityEngine.FindObjectsInactive.Include);
        if ((UnityEngine.Object)found != (UnityEngine.Object)null)
        {
            Instance = found;
            UnityEngine.Object.DontDestroyOnLoad(found.gameObject);
            // Fills only the asset fields the adopted object left null or empty, so references
            // assigned in the inspector take priority over the cached ones.
            BootstrapCache.ApplyTo(found);
            return found;
        }

        // AddComponent runs Awake at once, and Awake sets Instance and DontDestroyOnLoad, so this
        // branch does not assign them itself.
        GameObject go = new GameObject("PlayerStatusManager");
        var created = go.AddComponent<PlayerStatusManager>();
        // Runs after Awake, so the audio sources Awake created were built before any cached mixer
        // group was copied in.
        BootstrapCache.ApplyTo(created);
        return created;
    }

    /// <summary>
    /// Static holder for asset references that must outlive the component: CaptureFrom runs from
    /// OnDestroy of the live instance and ApplyTo runs from EnsureExists on the next one.
    /// </summary>
    private static class BootstrapCache
    {
        internal static Texture2D devModButtonIcon;
        internal static Texture2D devModButtonBackground;
        internal static Texture2D devModMenuOverlayBackground;
        internal static VideoClip devModMenuOverlayVideo;
        internal static AudioClip preloaderLoopClip;
        internal static AudioClip mainMenuClip1;
        internal static AudioClip mainMenuClip2;
        internal static AudioClip[] menuOverlayClips1;
        internal static AudioClip[] menuOverlayClips2;
        internal static AudioClip[] preloaderOverlayClips;
        internal static AudioClip uiClick;
        internal static AudioClip uiBackClick;
        internal static AudioClip battlePassClaim;
        internal static AudioMixer audioMixer;
        internal static AudioMixerGroup masterAudioMixerGroup;
        internal static AudioMixerGroup musicAudioMixerGroup;
        internal static AudioClip sgTileRoundStartClip;
        internal static AudioClip sgTileWrongColorClip;
        internal static AudioClip sgPhantomFallClip;
        internal static AudioClip sgStageTransitionClip;
        internal static AudioClip sgLavaLoopClip;
        /// <summary>
        /// These defaults match the component's own field defaults, so an instance filled from a
        /// cache that was never captured still gets non-zero volumes.
        /// </summary>
        internal static float sgTileSfxVolume = 0.85f;
        internal static float sgLavaLoopVolume = 0.7f;

        /// <summary>
        /// Copies every field unconditionally, nulls included, so a captured instance with empty
        /// slots overwrites earlier cached values with null.
        /// </summary>
        internal static void CaptureFrom(PlayerStatusManager psm)
        {
            if (psm == null)
                return;
            devModButtonIcon = psm.devModButtonIcon;
            devModButtonBackground = psm.devModButtonBackground;
            devModMenuOverlayBackground = psm.devModMenuOverlayBackground;
            devModMenuOverlayVideo = psm.devModMenuOverlayVideo;
            preloaderLoopClip = psm.preloaderLoopClip;
            mainMenuClip1 = psm.mainMenuClip1;
            mainMenuClip2 = psm.mainMenuClip2;
            menuOverlayClips1 = psm.menuOverlayClips1;
            menuOverlayClips2 = psm.menuOverlayClips2;
            preloaderOverlayClips = psm.preloaderOverlayClips;
            uiClick = psm.UI_Click;
            uiBackClick = psm.UI_BackClick;
            battlePassClaim = psm.battlePassClaimClip;
            audioMixer = psm.audioMixer;
            masterAudioMixerGroup = psm.masterAudioMixerGroup;
            musicAudioMixerGroup = psm.musicAudioMixerGroup;
            sgTileRoundStartClip = psm.sgTileRoundStartClip;
            sgTileWrongColorClip = psm.sgTileWrongColorClip;
            sgPhantomFallClip = psm.sgPhantomFallClip;
            sgStageTransitionClip = psm.sgStageTransitionClip;
            sgLavaLoopClip = psm.sgLavaLoopClip;
            sgTileSfxVolume = psm.sgTileSfxVolume;
            sgLavaLoopVolume = psm.sgLavaLoopVolume;
        }

        /// <summary>
        /// Reverse of CaptureFrom, but only fills gaps: a reference is copied when the target field
        /// is null, and an array when it is null or empty.
        /// </summary>
        internal static void ApplyTo(PlayerStatusManager psm)
        {
            if (psm == null)
                return;
            if (psm.devModButtonIcon == null) psm.devModButtonIcon = devModButtonIcon;
            if (psm.devModButtonBackground == null) psm.devModButtonBackground = devModButtonBackground;
            if (psm.devModMenuOverlayBackground == null) psm.devModMenuOverlayBackground = devModMenuOverlayBackground;
            if (psm.devModMenuOverlayVideo == null) psm.devModMenuOverlayVideo = devModMenuOverlayVideo;
            if (psm.preloaderLoopClip == null) psm.preloaderLoopClip = preloaderLoopClip;
            if (psm.mainMenuClip1 == null) psm.mainMenuClip1 = mainMenuClip1;
            if (psm.mainMenuClip2 == null) psm.mainMenuClip2 = mainMenuClip2;
            // An empty array counts as unset, the same as null, so a prefab with a zero-length
            // overlay list still receives the cached clips.
            if ((psm.menuOverlayClips1 == null || psm.menuOverlayClips1.Length == 0)) psm.menuOverlayClips1 = menuOverlayClips1;
            if ((psm.menuOverlayClips2 == null || psm.menuOverlayClips2.Length == 0)) psm.menuOverlayClips2 = menuOverlayClips2;
            if ((psm.preloaderOverlayClips == null || psm.preloaderOverlayClips.Length == 0)) psm.preloaderOverlayClips = preloaderOverlayClips;
            if (psm.UI_Click == null) psm.UI_Click = uiClick;
            if (psm.UI_BackClick == null) psm.UI_BackClick = uiBackClick;
            if (psm.battlePassClaimClip == null) psm.battlePassClaimClip = battlePassClaim;
            if (psm.audioMixer == null) psm.audioMixer = audioMixer;
            if (psm.masterAudioMixerGroup == null) psm.masterAudioMixerGroup = masterAudioMixerGroup;
            if (psm.musicAudioMixerGroup == null) psm.musicAudioMixerGroup = musicAudioMixerGroup;
            if (psm.sgTileRoundStartClip == null) psm.sgTileRoundStartClip = sgTileRoundStartClip;
            if (psm.sgTileWrongColorClip == null) psm.sgTileWrongColorClip = sgTileWrongColorClip;
            if (psm.sgPhantomFallClip == null) psm.sgPhantomFallClip = sgPhantomFallClip;
            if (psm.sgStageTransitionClip == null) psm.sgStageTransitionClip = sgStageTransitionClip;
            if (psm.sgLavaLoopClip == null) psm.sgLavaLoopClip = sgLavaLoopClip;
            // Volumes at or below 0.001 count as unset and are replaced only when the cached value
            // is a real one; for example instance 0 with cache 0.85 becomes 0.85, while instance 0
            // with cache 0 stays 0.
            if (psm.sgTileSfxVolume <= 0.001f && sgTileSfxVolume > 0.001f) psm.sgTileSfxVolume = sgTileSfxVolume;
            if (psm.sgLavaLoopVolume <= 0.001f && sgLavaLoopVolume > 0.001f) psm.sgLavaLoopVolume = sgLavaLoopVolume;
        }
    }

    /// <summary>
    /// JsonUtility target for the ban endpoint reply; only is_banned is read, and the values 1 or 2
    /// trigger the kick in CheckBanStatusCoroutine.
    /// </summary>
    [Serializable]
    private class BanCheckResponse
    {
        public int is_banned;
    }

    /// <summary>
    /// Room name seen on the previous frame; Update resends the current status when it changes, and
    /// OnLeftRoom and DoShutdown use it as the room to leave when no room is active.
    /// </summary>
    private string lastRoomName = null;
    /// <summary>
    /// 0 means no logged-in user: SetStatus returns early and Update does not try to reconnect the
    /// social transport.
    /// </summary>
    private int myUserId = 0;
    /// <summary>
    /// True only from OnSocialWebSocketConnected until a teardown or failure; it gates status
    /// sends, status queries, donation reconnection and the game reconnect context in Update.
    /// </summary>
    private bool isInitialized = false;
    /// <summary>После AccountSessionReset в том же кадре SessionManager ещё видит старый userId — не показываем «нет интернета».</summary>
    private float _suppressReconnectUiUntil;
    /// <summary>
    /// Last status passed to SetStatus after lobby rewriting, such as online, afk|id or lobby|id;
    /// it is kept even when it could not be sent so it can be resent later.
    /// </summary>
    private string currentStatus = "offline";
    /// <summary>
    /// Lobby id parsed from the last lobby|id status; SetStatus uses it to turn a bare afk or
    /// online into the lobby-qualified form.
    /// </summary>
    private string currentLobbyId = ""; // ID текущего лобби (если есть)

    /// <summary>
    /// Cached statuses of tracked users only; SetTrackedUserStatus writes it and fires
    /// OnPlayerStatusUpdated only when the value really changes.
    /// </summary>
    private Dictionary<int, string> userStatuses = new Dictionary<int, string>();
    /// <summary>
    /// User ids with a query_status already in flight, so GetPlayerStatus sends at most one query
    /// per user until an answer or a send failure clears the entry.
    /// </summary>
    private HashSet<int> pendingStatusRequests = new HashSet<int>();
    /// <summary>
    /// Users whose presence this client follows; sent as watchUserIds in register_player, and the
    /// status handlers ignore updates for anyone not in this set or not the local user.
    /// </summary>
    private readonly HashSet<int> _statusWatchUserIds = new HashSet<int>();

    /// <summary>
    /// Subscribers always receive a deep clone, so changing the object they get cannot corrupt the
    /// cached catalog.
    /// </summary>
    public static event Action<JObject> BattlePassCatalogUpdated;
    public static event Action<JObject> BattlePassStateUpdated;
    /// <summary>
    /// Callbacks keyed by the requestId that SendBattlePassRequest stamps on each request. An entry
    /// leaves both this map and the timeout map on a reply, a send failure or the 12 s timeout,
    /// whichever comes first.
    /// </summary>
    private readonly Dictionary<string, Action<JObject>> pendingBattlePassRequests = new Dictionary<string, Action<JObject>>();
    /// <summary>
    /// Timeout coroutine per pending requestId, stopped when the reply or a send failure arrives
    /// first.
    /// </summary>
    private readonly Dictionary<string, Coroutine> battlePassRequestTimeouts = new Dictionary<string, Coroutine>();

    public JObject CachedBattlePassCatalog => cachedBattlePassCatalog;
    /// <summary>
    /// Returns the cache only when it belongs to the current session user and to the catalog's
    /// current eventId. With no catalog the comparison target is -1 while a stored event id is at
    /// least 0 after a clear, so the result is null.
    /// </summary>
    public JObject CachedBattlePassState =>
        cachedBattlePassStateUserId == SessionManager.UserId &&
        cachedBattlePassStateEventId == (cachedBattlePassCatalog?["eventId"]?.Value<int>() ?? -1)
            ? cachedBattlePassState
            : null;
    /// <summary>
    /// Battle pass state travels over the social transport, not the donation one, so readiness is
    /// judged from webSocketClient.
    /// </summary>
    public bool IsBattlePassStateConnectionReady => webSocketClient != null && webSocketClient.IsReadyToSend;
    
    // Для отслеживания здоровья соединения
    public UdpGameTransport webSocketClient;
    /// <summary>
    /// Game transport, started with StartUdpGame and handed to MultiplayerNetwork.Initialize once
    /// connected; it is replaced on every reconnect.
    /// </summary>
    public UdpGameTransport gameServerClient;
    /// <summary>
    /// Carries battle pass catalog and payment messages; it is reopened on each successful social
    /// connection.
    /// </summary>
    public UdpGameTransport donationServerClient;
    private JObject cachedBattlePassCatalog;
    private JObject cachedBattlePassState;
    /// <summary>
    /// User and event the cached state belongs to; CachedBattlePassState and the update event
    /// compare both before exposing it.
    /// </summary>
    private int cachedBattlePassStateUserId;
    private int cachedBattlePassStateEventId;
    /// <summary>
    /// Set to myUserId only after a successful register_player_response on the social transport;
    /// RequestBattlePassState requires it to equal the session user.
    /// </summary>
    private int registeredSocialUserId;
    /// <summary>
    /// Prevents overlapping battle_pass_get requests; it is cleared by the response callback, which
    /// also runs on send failure and timeout.
    /// </summary>
    private bool battlePassStateRequestInProgress;
    /// <summary>
    /// First of the three URLs tried by ConnectSocialWebSocketRoutine; Awake overwrites the
    /// inspector value through ApplyFixedServerEndpoints.
    /// </summary>
    public string webSocketServerUrl = "wss://vps.game-backend.example:8888";
    /// <summary>
    /// NonSerialized keeps scene or prefab data from overriding these endpoint fields;
    /// ApplyFixedServerEndpoints assigns each of them in Awake.
    /// </summary>
    [NonSerialized]
    public string legacyWebSocketServerUrl = "wss://203.0.113.10:8888";
    [NonSerialized]
    public string legacyWebSocketPlainUrl = "ws://203.0.113.10:8888";
    [NonSerialized]
    public string gameServerUrl = "wss://vps.game-backend.example:8891";
    [NonSerialized]
    public string legacyGameServerUrl = "ws://203.0.113.10:8891";
    /// <summary>Игровой трафик: заранее заданный адрес IP + порт UDP.</summary>
    [NonSerialized]
    public string gameUdpHost = "203.0.113.10";
    [NonSerialized]
    public int gameUdpPort = UdpGameTransport.DefaultGameUdpPort;
    [NonSerialized]
    public string donationServerUrl = "ws://203.0.113.10:8890";
    public Color onlineColor = DefaultOnlineColor;
    public Color afkColor = new Color(1f, 0.8f, 0f);
    public Color offlineColor = Color.gray;
    /// <summary>
    /// Room name from the last active_match_room message; an empty string when the field is
    /// missing.
    /// </summary>
    public string activeMatchRoom = "";

    /// <summary>
    /// External stop flag, also set by the ban check when no GameManager exists. Update acts once
    /// on its rising edge and, while it stays true, skips the social reconnect branch.
    /// </summary>
    public bool forceDisconnect = false;
    private bool wasForceDisconnect = false;

    // Пинг текущего соединения (всегда именно для ТЕКУЩЕГО соединения - или соцсервера или игрового)
    private int _socialPingMs = 0;            // пинг соцсервера (друзья/приглашения/чат)
    /// <summary>
    /// Latest accepted game ping; GetMenuDisplayPingMs uses a non-zero value here as one condition
    /// for showing the match ping.
    /// </summary>
    private int _gamePingMs = 0;              // пинг игрового сервера (матч)
    private int _socialPingSampleCount;
    private int _gamePingSampleCount;
    private int _socialPingSampleIndex;
    private int _gamePingSampleIndex;
    /// <summary>
    /// Interval in unscaled seconds between keepalive pings sent by TickPingMeasurements, so pings
    /// continue while Time.timeScale is 0.
    /// </summary>
    public float pingMeasureIntervalSec = 1.25f;
    /// <summary>
    /// -1 means no smoothed value yet; ApplyPingSample seeds it with the first representative
    /// sample and blends later ones into it.
    /// </summary>
    private float _smoothedSocialPingMs = -1f;
    private float _smoothedGamePingMs = -1f;
    /// <summary>
    /// Ring buffer of the last five accepted samples; the count stops rising at 5 while the index
    /// wraps modulo 5.
    /// </summary>
    private readonly int[] _socialPingSamples = new int[5];
    private readonly int[] _gamePingSamples = new int[5];
    private float _pingMeasureTimer;
    /// <summary>
    /// Transport whose ping event is currently subscribed, so AttachPingHandlers can unsubscribe it
    /// before binding a new transport object.
    /// </summary>
    private UdpGameTransport _pingSocialBound;
    private UdpGameTransport _pingGameBound;

    /// <summary>
    /// Used twice: Update waits this long between social reconnect attempts, and the reconnect
    /// coroutine waits it again before acting.
    /// </summary>
    public float reconnectDelay = 3f;
    private float lastReconnectAttempt = 0f;
    /// <summary>
    /// Counts Update-started social reconnect attempts; on reaching maxSevereDisconnectTries the
    /// no-connect panel is shown and the count restarts at 0.
    /// </summary>
    private int severeDisconnectTries = 0;
    private int maxSevereDisconnectTries = 3;
    /// <summary>
    /// Game transport currently subscribed to OnGameServerDevStatusMessage.
    /// </summary>
    private UdpGameTransport _devStatusBound;
    private bool _devFromProfile;
    private bool _devFromGameServer;

    // Координатор dev mod: при появлении доступа опрашивает статус с сервера,
    // чтобы кнопка MOD отображалась без перезапуска.
    private bool _gameServerDevKnown;
    /// <summary>
    /// Unscaled time of the next check_dev poll; PollDevStatusIfNeeded moves it 3 s ahead on every
    /// attempt.
    /// </summary>
    private float _nextDevPollAt;

    [Tooltip("Иконка кнопки MOD на телефоне (RawImage). Надпись MOD не показывается.")]
    public Texture2D devModButtonIcon;
    [Tooltip("Фон кнопки MOD (полупрозрачный спрайт/текстура).")]
    public Texture2D devModButtonBackground;
    [Tooltip("Затемнение экрана при открытом dev mod menu (полупрозрачное). Если задано видео — текстура запасной кадр.")]
    public Texture2D devModMenuOverlayBackground;
    [Tooltip("Зацикленный видео-фон mod menu (22 сек и т.д.). Приоритет ниже файла modmenu_bg.mp4 в папке DevMod.")]
    public VideoClip devModMenuOverlayVideo;


    public GameObject connectionLostPanel;

    private bool tryingReconnect = false;
    /// <summary>
    /// Non-null while the URL loop runs; Update and EnsureSessionServicesReady skip starting
    /// another attempt while it is set.
    /// </summary>
    private Coroutine _socialConnectCoroutine;
    private float lastDonationReconnectAttempt = 0f;
    private bool tryingDonationReconnect = false;

    private float lastGameServerReconnectAttempt = 0f;
    private bool tryingGameServerReconnect = false;
    /// <summary>
    /// A non-empty value means a match recovery is in progress; Update saves the room name here
    /// when the game transport drops during a match.
    /// </summary>
    private string _gameReconnectRoomName = "";
    /// <summary>
    /// Realtime start of recovery; both the 20 s timeout in Update and the wait loop in
    /// RejoinGameRoomAfterReconnect measure from it, and -1 means inactive.
    /// </summary>
    private float _gameReconnectStartedAt = -1f;
    private Coroutine _gameReconnectJoinCoroutine;
    private Coroutine _gameServerReconnectCoroutine;
    /// <summary>
    /// Once set, no game reconnect or rejoin runs until Update saves a new room for a later
    /// disconnect or a rejoin succeeds.
    /// </summary>
    private bool _gameReconnectFailureShown;
    /// <summary>
    /// Realtime seconds allowed from saving the room to being back in it before FailGameReconnect
    /// runs.
    /// </summary>
    private const float GAME_RECONNECT_TIMEOUT_SECONDS = 20f;

    // Состояние UI для избежания спама
    private bool _showingReconnectPanel = false;
    /// <summary>
    /// True while the no-connect panel or the reconnect-failed dialog is up;
    /// RefreshServerReconnectNotice then does nothing, so it cannot replace that dialog.
    /// </summary>
    private bool _showingNoConnectPanel = false;
    private float _disconnectDetectedAt = -1f;
    private float _reconnectPanelShownAt = -1f;
    /// <summary>
    /// A disconnect must last this many realtime seconds before the reconnect notice appears, so
    /// brief drops show nothing.
    /// </summary>
    private const float RECONNECT_PANEL_SHOW_DELAY = 2f;
    /// <summary>
    /// A shown reconnect notice stays at least this long after its last refresh, so a reconnect
    /// right after showing does not make it flash.
    /// </summary>
    private const float RECONNECT_PANEL_MIN_SHOW = 1.5f;

    // ================= AUDIO SETTINGS =================
    private const int MAIN_MUSIC_SOURCE = 0;
    private const int LOADING_MUSIC_SOURCE = 1;
    private const int OVERLAY_SOURCE_1 = 2;
    private const int OVERLAY_SOURCE_3 = 3;

    /// <summary>
    /// PlayerPrefs key holding an index into availableFps; the default 1 selects 60.
    /// </summary>
    private const string FPS_INDEX_KEY = "CurrentFpsIndex";

    [Tooltip("Дополнительный множитель громкости выстрелов (локально). 1 = без изменений.")]
    public float weaponShotVolumeMultiplier = 1.15f;

    /// <summary>
    /// Master volume from 0 to 1, loaded from prefs in Awake and mirrored into AudioListener.volume
    /// and the FMOD master bus.
    /// </summary>
    private float masterVolume = 1f;
    private float musicVolume = 1f;
    /// <summary>
    /// Base volume of each music source before musicVolume is applied, so a later music volume
    /// change can rescale every source; for example base 0.7 with music 0.5 plays at 0.35.
    /// </summary>
    private readonly Dictionary<AudioSource, float> musicSourceBaseVolumes = new Dictionary<AudioSource, float>();
    
    public AudioMixer audioMixer;      // Главный микшер
    public AudioMixerGroup masterAudioMixerGroup;      // Главная группа
    public AudioMixerGroup musicAudioMixerGroup;      // Группа музыки

    private float musicTransitionDuration = 1.5f;

    /// <summary>
    /// Four child sources created in Awake; SwitchToMenuMusic, CrossfadeToMenuMusic and
    /// PlayLoadingMusic recreate a slot when it is null.
    /// </summary>
    private AudioSource[] audioSources = new AudioSource[4];
    private AudioClip menuMusicClip;  // Главная музыка меню (будет после preloader)

    private string currentScene = "";
    private bool isInGame = false;
    
    // Периодическая проверка бана (на случай если игрок уже зашёл в игру)
    private float banCheckTimer = 0f;
    private const float BAN_CHECK_INTERVAL = 30f;
    private bool _banCheckInFlight = false;
    private const string CheckBanUrl = "https://game-backend.example/TS/check_ban.php";
    
    public AudioClip preloaderLoopClip;   // Луп преллоадера
    public AudioClip mainMenuClip1;       // Фаза 1 главного меню
    public AudioClip mainMenuClip2;       // Фаза 2 главного меню
    public AudioClip[] menuOverlayClips1;  // Оверлеи фазы 1
    public AudioClip[] menuOverlayClips2;  // Оверлеи фазы 2
    public AudioClip[] preloaderOverlayClips; // Оверлеи для первых лупов преллоадера

    /// <summary>
    /// Alternates between 1 and 2; it selects both the main clip and the overlay list.
    /// </summary>
    private int currentMenuPhase = 1;           // Текущая фаза меню

    /// <summary>
    /// True from starting the loading loop until a MainMenu or gameplay scene loads;
    /// MonitorPreloaderLoops exits once it turns false.
    /// </summary>
    private bool isPreloaderPlaying;
    /// <summary>
    /// Number of completed preloader loops; layering a background overlay starts once it reaches 2.
    /// </summary>
    private int preloaderLoopCount;
    private float preloaderLoopStartTime;
    private Coroutine preloaderMonitorCoroutine;
    private Coroutine menuPhaseMonitorCoroutine;
    /// <summary>
    /// Decided once in Awake from device specs; when true, no overlay layers are played in the
    /// preloader or the menu.
    /// </summary>
    private bool useLightweightMenuAudio;

    private float lastChatServiceTime;
    private const float CHAT_SERVICE_INTERVAL = 0.05f;
    
    public AudioClip UI_Click;
    public AudioClip UI_BackClick;
    /// <summary>Звук получения награды из Battle Pass; при null используется UI_Click.</summary>
    public AudioClip battlePassClaimClip;
    /// <summary>Луп под панелью «подтвердите вход в матч» (очередь).</summary>
    public AudioClip matchConfirmPanelLoopClip;
    /// <summary>Луп начисления опыта матча (под count-up), пока панель матча открыта.</summary>
    public AudioClip matchXpGainLoopClip;
    /// <summary>Одиночный звук на фазе кнопок «взять» карточек наград.</summary>
    public AudioClip matchRewardCardClip;

    [Tooltip("Новый раунд цветных плиток (этап 3) — показ безопасного цвета.")]
    public AudioClip sgTileRoundStartClip;
    [Tooltip("Смерть от неправильного цвета плитки.")]
    public AudioClip sgTileWrongColorClip;
    [Tooltip("Падение сквозь фантомную плитку (этап 4).")]
    public AudioClip sgPhantomFallClip;
    [Tooltip("Чёрный fade при смене этапа SG.")]
    public AudioClip sgStageTransitionClip;
    [Tooltip("Loop лавы под плитками этапа 4 (StalkerHazardTrigger hazardType=lava/fall).")]
    public AudioClip sgLavaLoopClip;
    public float matchConfirmPanelLoopVolume = 1f;
    public float matchXpGainLoopVolume = 0.85f;
    public float matchRewardCardVolume = 1f;
    public float sgTileSfxVolume = 0.85f;
    public float sgLavaLoopVolume = 0.7f;
    /// <summary>
    /// Overlay layers separate from audioSources: slot 0 carries the foreground overlay and slot 1
    /// the preloader background layer.
    /// </summary>
    private AudioSource[] menuMusicOverlaySources = new AudioSource[2]; // Источники оверлеев
    /// <summary>
    /// Unscaled time before which round-start tile sounds are dropped, a 0.4 s debounce.
    /// </summary>
    private float _nextSgTileRoundSoundAt;
    private AudioSource _sgTileSfxSource;
    private AudioSource _sgLavaLoopSource;

    /// <summary>Кэш totalXp из БД — не откатывается при сдвиге вершин таблицы уровней.</summary>
    public int cachedTotalLifetimeXp;
    /// <summary>Иконки валюты награды матча (задаются в PSM префаба).</summary>
    public Sprite rewardGoldSprite;
    public Sprite rewardRublesSprite;

    /// <summary>Кэшированный уровень игрока (обновляется при старте и после синхронизации с сервером).</summary>
    public int cachedPlayerLevel = 1;

    /// <summary>
    /// Picks the back or forward click clip and plays it through PlayUiSound; nothing plays if that
    /// clip is unassigned.
    /// </summary>
    public void PlayUiClick(bool isBack = false)
    {
        var clip = isBack ? UI_BackClick : UI_Click;
        PlayUiSound(clip);
    }

    /// <summary>
    /// Plays a non-positional one-shot on shared source 2, so rapid clicks overlap instead of
    /// cutting each other off.
    /// </summary>
    public void PlayUiSound(AudioClip clip, float volume = 1f)
    {
        if ((UnityEngine.Object)clip == (UnityEngine.Object)null)
            return;

        // Source 2 can be muted or set to volume 0 by other code, so its settings are reset below
        // before each play.
        var source = GetAudioSource(OVERLAY_SOURCE_1);
        if ((UnityEngine.Object)source == (UnityEngine.Object)null)
            return;

        // Resets loop, volume, mute, blend and pan so whatever music code did to this source
        // cannot silence or pan the click.
        source.loop = false;
        source.volume = 1f;
        source.mute = false;
        source.spatialBlend = 0f;
        source.panStereo = 0f;
        // The scale is clamped to 0..1; for example 1.5 plays at 1, on top of the source volume
        // just set to 1.
        source.PlayOneShot(clip, Mathf.Clamp01(volume));
    }

    /// <summary>Источник лупа панели подтверждения матча.</summary>
    private AudioSource matchConfirmPanelSource;
    /// <summary>Луп начисления XP на панели результата матча.</summary>
    private AudioSource matchXpGainLoopSource;

    /// <summary>Приглушение фоновой музыки на время подтверждения матча.</summary>
    private bool menuMusicDuckedByMatch;
    /// <summary>
    /// Volumes saved at the first duck for main, overlay 0 and overlay 1, in that order, and
    /// restored on un-duck.
    /// </summary>
    private float[] menuMusicBeforeDuck = new float[] { 1f, 1f, 1f };

    public GameObject waitOverlayPanel;
    /// <summary>
    /// Nesting counter: the panel hides only when every ShowWaitOverlay has a matching
    /// HideWaitOverlay.
    /// </summary>
    private int _waitOverlayCounter;

    // Доступные варианты FPS
    private int[] availableFps = new int[] { 30, 60, 90, 120, 144, 165, 240 };

    /// <summary>
    /// После смены userId старые соединения уничтожаются,
    /// DDOL-менеджер остаётся для фоновой музыки.
    /// </summary>
    public void HandleAccountChanged(int newUserId)
    {
        // Handles a user id change in three ways: logout (id ≤ 0) tears everything down and stops;
        // a pending game restart tears down and defers reconnection; otherwise it tears down and
        // reconnects at once. The 3 s suppression covers the frame where SessionManager may still
        // report the old id.
        _suppressReconnectUiUntil = Time.realtimeSinceStartup + 3f;
        if (newUserId <= 0)
        {
            _deferWsReconnectAfterAccountSwitch = false;
            myUserId = 0;
            registeredSocialUserId = 0;
            cachedBattlePassState = null;
            cachedBattlePassStateUserId = 0;
            cachedBattlePassStateEventId = 0;
            battlePassStateRequestInProgress = false;
            currentStatus = "offline";
            tryingReconnect = false;
            severeDisconnectTries = 0;
            isInitialized = false;
            // Panel hiding depends on UI objects that may be mid-teardown during an account reset,
            // so any exception is swallowed to let the cleanup finish.
            try { HideDisconnectPanels(); } catch { }
            ResetDevAccess();
            if (webSocketClient != null) { webSocketClient.DestroyWS(); webSocketClient = null; }
            if (gameServerClient != null) { gameServerClient.DestroyWS(); gameServerClient = null; }
            if (donationServerClient != null) { donationServerClient.DestroyWS(); donationServerClient = null; }
            return;
        }

        // When a restart will follow the account switch, connections are torn down but not
        // reopened; the defer flag blocks every connect path until ReconnectAfterAccountSwitch
        // clears it.
        if (GameRestarter.ShouldRestartAfterAccountSwitch(newUserId))
        {
            if (newUserId != myUserId)
            {
                if (myUserId > 0)
                    AccountSessionReset.ClearFriendsAndSocialLocalState();
                // Runs while myUserId still holds the old id, so the old user counts as tracked
                // and an offline event is fired for them.
                SetUserOffline(myUserId);
                myUserId = newUserId;
            }

            TeardownAllServerClients();
            isInitialized = false;
            registeredSocialUserId = 0;
            cachedBattlePassState = null;
            cachedBattlePassStateUserId = 0;
            cachedBattlePassStateEventId = 0;
            battlePassStateRequestInProgress = false;
            tryingReconnect = false;
            severeDisconnectTries = 0;
            // Blocks ConnectToPhotonChat, EnsureSessionServicesReady and each step of the URL loop
            // until ReconnectAfterAccountSwitch clears it.
            _deferWsReconnectAfterAccountSwitch = true;
            return;
        }

        _deferWsReconnectAfterAccountSwitch = false;
        if (newUserId != myUserId)
        {
            if (myUserId > 0)
                AccountSessionReset.ClearFriendsAndSocialLocalState();

            SetUserOffline(myUserId);
            myUserId = newUserId;
            // Tells FcmTokenRegistrar about the new id; the restart branch does the same later in
            // ReconnectAfterAccountSwitch.
            FcmTokenRegistrar.OnAccountChanged(newUserId);
        }

        TeardownAllServerClients();
        isInitialized = false;
        registeredSocialUserId = 0;
        cachedBattlePassState = null;
        cachedBattlePassStateUserId = 0;
        cachedBattlePassStateEventId = 0;
        battlePassStateRequestInProgress = false;
        tryingReconnect = false;
        severeDisconnectTries = 0;

        // The teardown above leaves isInitialized false, so this always starts the URL loop
        // instead of only topping up the other transports.
        ConnectToPhotonChat();
    }

    /// <summary>Главное меню без перезахода — новый WS-like клиент с правильным id.</summary>
    public void ReconnectAfterAccountSwitch(int newUserId)
    {
        // Stops a URL loop still running for the old account, so two loops cannot both assign
        // webSocketClient.
        if (_socialConnectCoroutine != null)
        {
            StopCoroutine(_socialConnectCoroutine);
            _socialConnectCoroutine = null;
        }

        _deferWsReconnectAfterAccountSwitch = false;
        // A non-positive id keeps the current myUserId; the reset and reconnect below still run.
        if (newUserId > 0)
        {
            myUserId = newUserId;
            FcmTokenRegistrar.OnAccountChanged(newUserId);
        }

        // Opens the same 3 s window as HandleAccountChanged, so transports dropped on purpose do
        // not show the reconnect notice.
        _suppressReconnectUiUntil = Time.realtimeSinceStartup + 3f;
        TeardownAllServerClients();
        isInitialized = false;
        registeredSocialUserId = 0;
        cachedBattlePassState = null;
        cachedBattlePassStateUserId = 0;
        cachedBattlePassStateEventId = 0;
        battlePassStateRequestInProgress = false;
        tryingReconnect = false;
        severeDisconnectTries = 0;
        ConnectToPhotonChat();
    }

    /// <summary>
    /// Destroys and forgets all three transports; ping and dev handlers remain bound to the old
    /// objects until AttachPingHandlers binds the new ones.
    /// </summary>
    private void TeardownAllServerClients()
    {
        if (webSocketClient != null) { webSocketClient.DestroyWS(); webSocketClient = null; }
        if (gameServerClient != null) { gameServerClient.DestroyWS(); gameServerClient = null; }
        if (donationServerClient != null) { donationServerClient.DestroyWS(); donationServerClient = null; }
    }

    // ================= CORE =================

    void Awake()
    {
        // Only the first instance initializes. Endpoints are fixed first, then audio sources are
        // created before saved volumes are applied, so ApplyMasterVolume finds this object through
        // Instance.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            ApplyFixedServerEndpoints();

            // Инициализация AudioSource (создаём 4 источника для разных задач)
            InitializeAudioSources();
            
            // Загружаем и применяем настройки громкости
            masterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MasterVolumePrefKey, 1f));
            // Clamped because prefs can hold anything; this only stores the value, and music
            // sources pick it up when their volumes are next set.
            musicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumePrefKey, 1f));
            ApplyMasterVolume(masterVolume);
            // Кэшируем уровень до первого вызова setuser — miniplayer XP bar иначе 0.
            cachedTotalLifetimeXp = TallaFen.TS.Accounts.ProfileManager.GetCachedTotalXp();
            cachedPlayerLevel = TallaFen.TS.Accounts.ProfileManager.GetCachedPlayerLevel();

            // На слабых устройствах используем облегчённое аудио меню.
            useLightweightMenuAudio = ShouldUseLightweightMenuAudio();

            // Применяем сохранённые FPS-настройки, если есть.
            ApplyStoredFpsSettings();
            
            // Отключаем автоблокировку экрана (заряд телефона)
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }
        else Destroy(gameObject);
    }

    /// <summary>
    /// Rebuilds every endpoint in code. Hosts go through MultiplayerSettings.ServerHost with a
    /// default host, and the game UDP port comes from the transport's constant.
    /// </summary>
    private void ApplyFixedServerEndpoints()
    {
        webSocketServerUrl = "wss://" + MultiplayerSettings.ServerHost("vps.game-backend.example") + ":8888";
        legacyWebSocketServerUrl = "wss://" + MultiplayerSettings.ServerHost("203.0.113.10") + ":8888";
        legacyWebSocketPlainUrl = "ws://" + MultiplayerSettings.ServerHost("203.0.113.10") + ":8888";
        gameServerUrl = "wss://vps.game-backend.example:8891";
        legacyGameServerUrl = "wss://203.0.113.10:8891";
        gameUdpHost = MultiplayerSettings.ServerHost("203.0.113.10");
        gameUdpPort = UdpGameTransport.DefaultGameUdpPort;
        donationServerUrl = "ws://" + MultiplayerSettings.ServerHost("203.0.113.10") + ":8890";
    }

    /// <summary>
    /// Creates the four audioSources and two overlay sources as looping, not-play-on-awake
    /// children, so they persist with this object. The mixer group is applied only if it is
    /// assigned when Awake runs.
    /// </summary>
    private void InitializeAudioSources()
    {
        for (int i = 0; i < audioSources.Length; i++)
        {
            var go = new GameObject($"AudioSource_{i}");
            go.transform.SetParent(transform);
            audioSources[i] = go.AddComponent<AudioSource>();
            audioSources[i].playOnAwake = false;
            audioSources[i].loop = true;
            
            // Назначаем группу микшера
            if (masterAudioMixerGroup != null)
                audioSources[i].outputAudioMixerGroup = masterAudioMixerGroup;
        }

        for (int i = 0; i < menuMusicOverlaySources.Length; i++)
        {
            var go = new GameObject($"MenuMusicOverlay_{i}");
            go.transform.SetParent(transform);
            menuMusicOverlaySources[i] = go.AddComponent<AudioSource>();
            menuMusicOverlaySources[i].playOnAwake = false;
            menuMusicOverlaySources[i].loop = true;

            if (masterAudioMixerGroup != null)
                menuMusicOverlaySources[i].outputAudioMixerGroup = masterAudioMixerGroup;
        }
    }
    
    public void ShowWaitOverlay()
    {
        // Counts nested requests; the clamp keeps the counter from going negative.
        _waitOverlayCounter = Mathf.Max(0, _waitOverlayCounter + 1);
        if (waitOverlayPanel != null)
            waitOverlayPanel.SetActive(true);
    }

    public void HideWaitOverlay()
    {
        // Example: show, show, hide leaves 1 and the panel stays up; a second hide reaches 0 and
        // hides it. Extra hides stay at 0, so the next show works at once.
        _waitOverlayCounter = Mathf.Max(0, _waitOverlayCounter - 1);
        if (_waitOverlayCounter == 0 && waitOverlayPanel != null)
            waitOverlayPanel.SetActive(false);
    }

    public void ForceHideWaitOverlay()
    {
        // Drops all pending requests, so a later HideWaitOverlay cannot go below zero.
        _waitOverlayCounter = 0;
        if (waitOverlayPanel != null)
            waitOverlayPanel.SetActive(false);
    }

    /// <summary>Максимум totalXp из БД и prefs — уровень игрока не откатывается.</summary>
    public int GetCachedTotalLifetimeXp()
    {
        // The larger of the in-memory value and the prefs value, so whichever side is ahead wins
        // and the level never appears to drop.
        return Mathf.Max(cachedTotalLifetimeXp, TallaFen.TS.Accounts.ProfileManager.GetCachedTotalXp());
    }

    public void SyncProgressionCache(int level, int totalXp, bool mergeUp = true)
    {
        // The level argument is not read; the level is always recomputed from the total XP, at
        // least 1. With mergeUp, for example 500 incoming, 800 cached and 700 in prefs gives 800.
        totalXp = Mathf.Max(0, totalXp);
        if (mergeUp)
            totalXp = Mathf.Max(totalXp, cachedTotalLifetimeXp, TallaFen.TS.Accounts.ProfileManager.GetCachedTotalXp());

        // ResolveCatalog(null) picks the level table, and Compute maps total XP to a level on it.
        var view = PlayerLevelProgress.Compute(PlayerLevelProgress.ResolveCatalog(null), totalXp);
        cachedPlayerLevel = Mathf.Max(1, view.level);
        cachedTotalLifetimeXp = totalXp;
        // Written back to prefs so GetCachedTotalLifetimeXp and the next Awake see the same total.
        TallaFen.TS.Accounts.ProfileManager.CacheProgressToPrefs(cachedPlayerLevel, cachedTotalLifetimeXp);
    }

    /// <summary>Один источник выравнивания уровня после матча: GET → PSM cache → ProfileManager.</summary>
    public void ApplyMatchXpTotal(int authoritativeTotalXp, int earnedXpForLog = 0)
    {
        // Merges upward only when XP was earned; with earnedXpForLog 0 the authoritative total may
        // lower the cache. The total is then forwarded to ProfileManager when it exists.
        var view = PlayerLevelProgress.Compute(PlayerLevelProgress.ResolveCatalog(null), authoritativeTotalXp);
        SyncProgressionCache(view.level, authoritativeTotalXp, earnedXpForLog > 0);

        if (TallaFen.TS.Accounts.ProfileManager.instance != null)
            TallaFen.TS.Accounts.ProfileManager.instance.ApplyMatchXpTotal(authoritativeTotalXp, earnedXpForLog);
    }

    /// <summary>@param mergeUp — не занижать кэш при старте; match sync использует false и доверяет lifetime из SQL.</summary>
    public IEnumerator LoadPlayerLevelFromServer(bool mergeUp = false)
    {
        // Returns at once without a user id. On HTTP success the JSON xp field becomes the total,
        // merged upward only when mergeUp is set. Network failures are silent, and parse errors
        // are logged.
        int userId = SessionManager.ResolveUserId();
        if (userId <= 0)
            yield break;

        string url = $"https://game-backend.example/TS/get_player_level.php?userId={userId}";

        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var data = JsonUtility.FromJson<TallaFen.TS.Accounts.PlayerLevelData>(www.downloadHandler.text);
                    if (data != null)
                    {
                        int serverXp = Mathf.Max(0, data.xp);
                        // With mergeUp, for example server 900 and cache 1200 keeps 1200; without
                        // it the server's 900 replaces the cache.
                        int totalXp = mergeUp
                            ? Mathf.Max(serverXp, GetCachedTotalLifetimeXp())
                            : serverXp;
                        var view = PlayerLevelProgress.Compute(PlayerLevelProgress.ResolveCatalog(null), totalXp);
                        SyncProgressionCache(view.level, totalXp, mergeUp);

                        if (TallaFen.TS.Accounts.ProfileManager.instance != null)
                            TallaFen.TS.Accounts.ProfileManager.instance.ApplyMatchXpTotal(totalXp, 0);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("[LEVEL] DDOL parse error: " + e.Message);
                }
            }
        }
    }

    /// <summary>Подгружает lifetime/level с сервера (после матча, до синхронизации профиля).</summary>
    public IEnumerator LoadPlayerLevelForMatchXpSync()
    {
        // Passes false so the server's lifetime XP replaces a local cache that may be ahead.
        yield return LoadPlayerLevelFromServer(false);
    }

    /// <summary>Иконка валюты награды матча.</summary>
    public Sprite ResolveMatchRewardIcon(string rewardType)
    {
        // Matching ignores case: gold, or rubles and rub, use the sprite set on this component,
        // else the Menu icon; any other type, or nothing assigned, gives null.
        if (string.IsNullOrEmpty(rewardType))
            return null;

        switch (rewardType.ToLowerInvariant())
        {
            case "gold":
                if (rewardGoldSprite != null)
                    return rewardGoldSprite;
                if (TallaFen.TS.UI.Menu.Instance != null && TallaFen.TS.UI.Menu.Instance.goldIcon != null)
                    return TallaFen.TS.UI.Menu.Instance.goldIcon;
                break;
            case "rubles":
            case "rub":
                if (rewardRublesSprite != null)
                    return rewardRublesSprite;
                if (TallaFen.TS.UI.Menu.Instance != null && TallaFen.TS.UI.Menu.Instance.rubleIcon != null)
                    return TallaFen.TS.UI.Menu.Instance.rubleIcon;
                break;
        }

        return null;
    }

    /// <summary>
    /// Creates a short-lived GameObject per click at volume 0.8 and destroys it after the clip
    /// length; unlike PlayUiSound, this does not use the shared source.
    /// </summary>
    public static void PlayUIClickSound()
    {
        if (Instance != null && Instance.UI_Click != null)
        {
            AudioSource audioSource = new GameObject("UIClickSound").AddComponent<AudioSource>();
            audioSource.clip = Instance.UI_Click;
            audioSource.volume = 0.80f;
            if (Instance.masterAudioMixerGroup != null)
                audioSource.outputAudioMixerGroup = Instance.masterAudioMixerGroup;
            audioSource.Play();
            Destroy(audioSource.gameObject, Instance.UI_Click.length);
        }
    }

    /// <summary>Локальный коэффициент громкости выстрелов (1 по умолчанию).</summary>
    public static float GetWeaponShotVolumeMultiplier()
    {
        // Clamped to 0.5..2.5 whatever the inspector holds; for example 3 returns 2.5, and with no
        // instance the result is 1.
        if (Instance == null)
            return 1f;
        return Mathf.Clamp(Instance.weaponShotVolumeMultiplier, 0.5f, 2.5f);
    }

    /// <summary>
    /// Same temporary-object pattern as PlayUIClickSound, using the back clip.
    /// </summary>
    public static void PlayUIBackClickSound()
    {
        if (Instance != null && Instance.UI_BackClick != null)
        {
            var go = new GameObject("UIBackClickSound");
            var audioSource = go.AddComponent<AudioSource>();
            audioSource.clip = Instance.UI_BackClick;
            audioSource.volume = 0.80f;
            if (Instance.masterAudioMixerGroup != null)
                audioSource.outputAudioMixerGroup = Instance.masterAudioMixerGroup;
            audioSource.Play();
            Destroy(go, Instance.UI_BackClick.length);
        }
    }

    /// <summary>
    /// Falls back to UI_Click when no claim clip is set, and plays nothing if both are missing.
    /// </summary>
    public static void PlayBattlePassClaimSound()
    {
        if (Instance == null)
            return;
        AudioClip clip = Instance.battlePassClaimClip != null
            ? Instance.battlePassClaimClip
            : Instance.UI_Click;
        if (clip == null)
            return;

        var audioSource = new GameObject("BattlePassClaimSound").AddComponent<AudioSource>();
        audioSource.clip = clip;
        audioSource.volume = 0.80f;
        if (Instance.masterAudioMixerGroup != null)
            audioSource.outputAudioMixerGroup = Instance.masterAudioMixerGroup;
        audioSource.Play();
        Destroy(audioSource.gameObject, clip.length);
    }

    /// <summary>
    /// Keeps the FMOD warning to once per run of failures: a success clears it, so the next failure
    /// logs again.
    /// </summary>
    private static bool fmodMasterVolumeWarningLogged;


    
    // ========================================
    // НОВЫЕ МЕТОДЫ ДЛЯ РАЗДЕЛЬНОГО РЕГУЛИРОВАНИЯ
    // ========================================
    
    /// <summary>
    /// Применение уровня громкости музыки
    /// </summary>
    private void SetMusicVolume(float volume)
    {
        // Rescales every registered music source to base × new music volume; Unity-destroyed
        // sources compare equal to null and are skipped.
        musicVolume = Mathf.Clamp01(volume);

        foreach (var kvp in musicSourceBaseVolumes)
        {
            if (kvp.Key != null)
                kvp.Key.volume = kvp.Value * musicVolume;
        }
    }

    /// <summary>
    /// Every music volume write should go through here; it records the base so SetMusicVolume can
    /// rescale it later. For example base 0.7 at music 0.5 sets 0.35.
    /// </summary>
    private void SetMusicSourceVolume(AudioSource source, float baseVolume)
    {
        if (source == null)
            return;

        baseVolume = Mathf.Clamp01(baseVolume);
        musicSourceBaseVolumes[source] = baseVolume;
        source.volume = baseVolume * musicVolume;
    }

    /// <summary>
    /// Main, loading and both menu overlay sources count as music; fades write other sources'
    /// volume directly.
    /// </summary>
    private bool IsMusicSource(AudioSource source)
    {
        if (source == null)
            return false;

        return source == GetAudioSource(MAIN_MUSIC_SOURCE)
            || source == GetAudioSource(LOADING_MUSIC_SOURCE)
            || (menuMusicOverlaySources != null && menuMusicOverlaySources.Contains(source));
    }

    /// <summary>
    /// Reads the live value when an instance exists, otherwise the stored pref, clamped to 0..1.
    /// </summary>
    public static float MasterVolume => Instance != null ? Instance.masterVolume : Mathf.Clamp01(PlayerPrefs.GetFloat(MasterVolumePrefKey, 1f));

    /// <summary>
    /// Applies the clamped volume to Unity's AudioListener and to the FMOD master bus at the root
    /// path. Each step's result replaces the previous one, so a failed getBus or setVolume is
    /// logged once; exceptions, for example when FMOD is not initialized, are caught the same way.
    /// </summary>
    public static void ApplyMasterVolume(float volume)
    {
        volume = Mathf.Clamp01(volume);
        if (Instance != null)
            Instance.masterVolume = volume;

        AudioListener.volume = volume;
        try
        {
            var bus = FMODUnity.RuntimeManager.StudioSystem.getBus("bus:/", out var fmodMaster);
            if (bus == FMOD.RESULT.OK && fmodMaster.isValid())
                bus = fmodMaster.setVolume(volume);
            if (bus != FMOD.RESULT.OK && !fmodMasterVolumeWarningLogged)
                Debug.LogWarning($"[Audio] Could not apply FMOD master volume (result: {bus}).");
            fmodMasterVolumeWarningLogged = bus != FMOD.RESULT.OK;
        }
        catch (Exception ex)
        {
            if (!fmodMasterVolumeWarningLogged)
                Debug.LogWarning($"[Audio] Could not apply FMOD master volume: {ex.Message}");
            fmodMasterVolumeWarningLogged = true;
        }
    }

    public static float MusicVolume => Instance != null ? Instance.musicVolume : Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumePrefKey, 1f));

    /// <summary>
    /// Updates this manager's music sources and GameManager's music with the same clamped value.
    /// </summary>
    public static void ApplyMusicVolume(float volume)
    {
        volume = Mathf.Clamp01(volume);
        if (Instance != null)
            Instance.SetMusicVolume(volume);
        if (GameManager.instance != null)
            GameManager.instance.ApplyMusicVolume(volume);
    }
    
    /// <summary>
    /// Получить AudioSource по индексу (0=MainMusic, 1=LoadingMusic, 2=Overlay1, 3=Overlay2)
    /// </summary>
    public AudioSource GetAudioSource(int index)
    {
        // Returns null for an index outside 0..3 instead of throwing.
        if (index >= 0 && index < audioSources.Length)
            return audioSources[index];
        return null;
    }
    
    /// <summary>
    /// Звуки Stalker Guard (этапы 3/4): показ цвета, смерть, фантом, переход, лава.
    /// </summary>
    private void EnsureSgTileSfxSource()
    {
        // Lazily creates one non-looping 2D child source shared by every sgTile sound.
        if (_sgTileSfxSource != null)
            return;

        var go = new GameObject("SgTileSfx");
        go.transform.SetParent(transform, false);
        _sgTileSfxSource = go.AddComponent<AudioSource>();
        _sgTileSfxSource.playOnAwake = false;
        _sgTileSfxSource.loop = false;
        _sgTileSfxSource.spatialBlend = 0f;
        if (masterAudioMixerGroup != null)
            _sgTileSfxSource.outputAudioMixerGroup = masterAudioMixerGroup;
    }

    /// <summary>
    /// Plays at sgTileSfxVolume as passed, without clamping, layering over any tile sound already
    /// playing.
    /// </summary>
    private void PlaySgTileOneShot(AudioClip clip)
    {
        if (clip == null)
            return;

        EnsureSgTileSfxSource();
        if (_sgTileSfxSource == null)
            return;

        _sgTileSfxSource.PlayOneShot(clip, sgTileSfxVolume);
    }

    public void PlaySgTileRoundStart(int safeColorIndex)
    {
        // Debounced on unscaled time: calls at 10.0 and 10.3 s play once, and a call at 10.5 s
        // plays again. safeColorIndex does not change the sound.
        if (Time.unscaledTime < _nextSgTileRoundSoundAt)
            return;
        _nextSgTileRoundSoundAt = Time.unscaledTime + 0.4f;
        PlaySgTileOneShot(sgTileRoundStartClip);
    }

    public void PlaySgTileWrongColor()
    {
        PlaySgTileOneShot(sgTileWrongColorClip);
    }

    public void PlaySgPhantomFall()
    {
        PlaySgTileOneShot(sgPhantomFallClip);
    }

    public void PlaySgStageTransition()
    {
        PlaySgTileOneShot(sgStageTransitionClip);
    }

    private void EnsureSgLavaLoopSource()
    {
        if (_sgLavaLoopSource != null)
            return;

        var go = new GameObject("SgLavaLoop");
        go.transform.SetParent(transform, false);
        _sgLavaLoopSource = go.AddComponent<AudioSource>();
        _sgLavaLoopSource.playOnAwake = false;
        _sgLavaLoopSource.loop = true;
        _sgLavaLoopSource.spatialBlend = 0f;
        if (masterAudioMixerGroup != null)
            _sgLavaLoopSource.outputAudioMixerGroup = masterAudioMixerGroup;
    }

    /// <summary>Цикл под лавой этапа 4 (landing на red/yellow/blue).</summary>
    public void PlaySgLavaLoop(bool play)
    {
        // Idempotent: play=true only sets the clip and volume and starts it if stopped, and
        // play=false stops it only if it is playing. Nothing happens when sgLavaLoopClip is
        // unassigned.
        if (sgLavaLoopClip == null)
            return;

        EnsureSgLavaLoopSource();
        if (_sgLavaLoopSource == null)
            return;

        if (play)
        {
            if (_sgLavaLoopSource.clip != sgLavaLoopClip)
                _sgLavaLoopSource.clip = sgLavaLoopClip;
            // Volume is reapplied on every play=true call, so changing sgLavaLoopVolume takes
            // effect on the next call.
            _sgLavaLoopSource.volume = sgLavaLoopVolume;
            if (!_sgLavaLoopSource.isPlaying)
                _sgLavaLoopSource.Play();
        }
        else if (_sgLavaLoopSource.isPlaying)
        {
            _sgLavaLoopSource.Stop();
        }
    }

    /// <summary>
    /// Вес статуса (чем больше число, тем «активнее» игрок)
    /// </summary>
    public int GetStatusPriority(string status)
    {
        // Works on the part before '|': online and lobby give 3, afk gives 2, anything else 1. For
        // example afk|abc gives 2.
        string baseStatus = ExtractBaseStatus(status);
        switch (baseStatus)
        {
            case "online": return 3;
            case "lobby": return 3;
            case "afk": return 2;
            default: return 1;
        }
    }

    //===============Мультиплеер====================
    private IEnumerator Start()
    {
        // Ждём окончания стартовой заставки.
        yield return TallaFen.TS.UI.LoadingSplashController.WaitForStartup();
        // Runs after the splash wait; the listener is reapplied in case the splash changed it.
        ApplyMasterVolume(masterVolume);
        LoadUserId();
        // Polls SessionManager every second so an account change made elsewhere reaches
        // HandleAccountChanged.
        StartCoroutine(CheckUserIdRoutine());
        // Subscribed only after the splash, so scenes loaded during it never reach OnSceneLoaded;
        // the next call makes up for MainMenu being active already.
        SceneManager.sceneLoaded += OnSceneLoaded;
        TryStartMenuMusicIfAlreadyInMainMenu();
    }

    /// <summary>DDOL Preloader листает меню до OnSceneLoaded — фоновая музыка не стартует. Догоняем когда MainMenu уже активна.</summary>
    private void TryStartMenuMusicIfAlreadyInMainMenu()
    {
        // Starts the menu phases only when the active scene is already MainMenu.
        var scene = SceneManager.GetActiveScene();
        if (!scene.IsValid() || scene.name != "MainMenu")
            return;

        currentMenuPhase = 1;
        StartMenuPhaseSystem();
    }

    /// <summary>После AccountSessionReset: фоновая музыка умирает вместе с GameManager — поднимаем трек заново.</summary>
    public void RestartMenuMusicIfNeeded()
    {
        // Checks that a listener exists before restarting phase 1, so the new track is audible.
        var scene = SceneManager.GetActiveScene();
        if (!scene.IsValid() || scene.name != "MainMenu")
            return;

        EnsureMenuAudioListener();
        currentMenuPhase = 1;
        StartMenuPhaseSystem();
    }

    /// <summary>Гарантирует, что в сцене есть включённый AudioListener.</summary>
    public void EnsureMenuAudioListener()
    {
        // FindObjectsByType here skips inactive objects. With none found, a listener is added to
        // the main camera if it has none; with some found but all disabled, the first is enabled.
        var listeners = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
        if (listeners == null || listeners.Length == 0)
        {
            var cam = Camera.main;
            if (cam != null && cam.GetComponent<AudioListener>() == null)
                cam.gameObject.AddComponent<AudioListener>();
            return;
        }

        bool anyEnabled = false;
        for (int i = 0; i < listeners.Length; i++)
        {
            if (listeners[i] != null && listeners[i].enabled)
            {
                anyEnabled = true;
                break;
            }
        }

        if (!anyEnabled)
            listeners[0].enabled = true;
    }

    /// <summary>Перед матчем музыка меню отключается до возврата в лобби.</summary>
    public void StopMenuMusicForMatchEntry()
    {
        // Clears the duck flag so a later un-duck cannot restore pre-match volumes, and stops the
        // phase monitor so it cannot start the next phase during the match.
        menuMusicDuckedByMatch = false;
        if (menuPhaseMonitorCoroutine != null)
        {
            StopCoroutine(menuPhaseMonitorCoroutine);
            menuPhaseMonitorCoroutine = null;
        }

        // Stops sources 0, 2 and 3 of audioSources; the menuMusicOverlaySources objects are not
        // stopped here.
        StopAudioSource(MAIN_MUSIC_SOURCE);
        StopAudioSource(OVERLAY_SOURCE_1);
        StopAudioSource(OVERLAY_SOURCE_3);
    }

    /// <summary>
    /// Stops the source, drops its clip and zeroes its volume directly; the base volume map keeps
    /// its old entry.
    /// </summary>
    private void StopAudioSource(int sourceId)
    {
        var source = GetAudioSource(sourceId);
        if (source == null)
            return;

        source.Stop();
        source.clip = null;
        source.volume = 0f;
    }
    
    /// <summary>
    /// Read-only view of the user id this manager is connected as; it can differ for up to a second
    /// from SessionManager until CheckUserIdRoutine notices.
    /// </summary>
    public int MyUserId => myUserId;

    /// <summary>
    /// Поднимает недостающие соединения для текущей сессии.
    /// </summary>
    public void EnsureSessionServicesReady()
    {
        // Does nothing while an account-switch restart is pending. A missing id is taken from the
        // session; if that is also missing, the call returns.
        if (_deferWsReconnectAfterAccountSwitch)
            return;

        if (myUserId <= 0)
        {
            myUserId = SessionManager.UserId;
            if (myUserId <= 0)
                return;
        }

        // The social transport comes first: if it is down, only the URL loop starts, since its
        // success callback opens the other two transports.
        if (!isInitialized || webSocketClient == null || !webSocketClient.IsReadyToSend)
        {
            if (_socialConnectCoroutine != null)
                return;

            // Resets the counters so the recovery starts fresh instead of carrying counts from
            // earlier failures.
            tryingReconnect = false;
            severeDisconnectTries = 0;
            ConnectToPhotonChat();
            return;
        }

        // With the social transport healthy, only the donation and game transports that are down
        // get reopened.
        if (donationServerClient == null || !donationServerClient.IsReadyToSend)
            ConnectDonationServer();

        if (gameServerClient == null || !gameServerClient.IsReadyToSend)
            ConnectGameServer();
    }

    public bool IsGameServerDevKnown()
    {
        return _gameServerDevKnown;
    }

    public bool IsGameServerDeveloper()
    {
        return _gameServerDevKnown && _devFromGameServer;
    }

    /// <summary>MOD/T&S по реальному статусу: профиль или game-server.</summary>
    public bool HasDevAccess()
    {
        // Any effective admin level of 1 or more grants dev access.
        return DevAdminLevel >= 1;
    }

    /// <summary>
    /// Separate levels from the profile and from the game server; DevAdminLevel picks one of them.
    /// </summary>
    private int _devLevelFromProfile;
    private int _devLevelFromGameServer;

    /// <summary>
    /// Once the game server has answered, its level wins even when it is lower; for example profile
    /// 5 and server 0 give 0.
    /// </summary>
    public int DevAdminLevel
    {
        get
        {
            if (_gameServerDevKnown)
                return _devLevelFromGameServer;
            return _devLevelFromProfile;
        }
    }

    /// <summary>После входа и register_player: показать/проверить MOD по профилю до ответа game-server.</summary>
    public void ApplyProfileDevStatus(bool isDeveloper)
    {
        // A plain flag maps to the top level 5, or 0 when false.
        ApplyProfileDevLevel(isDeveloper ? 5 : 0);
    }

    /// <summary>
    /// Stores the clamped profile level and compares effective access before and after: lost access
    /// fires OnAccessRevoked, a lower level fires OnAdminLevelDemoted, and anything else resyncs
    /// the level. After the server has answered, profile changes do not alter the effective level,
    /// so they only resync.
    /// </summary>
    public void ApplyProfileDevLevel(int level)
    {
        int prev = DevAdminLevel;
        bool hadAccess = HasDevAccess();
        _devLevelFromProfile = Mathf.Clamp(level, 0, 5);
        _devFromProfile = _devLevelFromProfile >= 1;
        if (hadAccess && !HasDevAccess())
        {
            DevModAccess.OnAccessRevoked();
            return;
        }
        if (HasDevAccess() && DevAdminLevel < prev)
        {
            DevModAccess.OnAdminLevelDemoted(prev, DevAdminLevel);
            return;
        }
        DevModAccess.SyncLocalAdminLevelToPhoton();
    }

    /// <summary>Обновляет статус после check_dev / register_player_response с сервера.</summary>
    public void ApplyGameServerDevStatus(bool isDeveloper)
    {
        // Same 5-or-0 mapping as the profile variant.
        ApplyGameServerDevLevel(isDeveloper ? 5 : 0);
    }

    /// <summary>
    /// Marks the server level as known, which makes it override the profile level from now on, then
    /// applies the same revoke, demote or sync choice.
    /// </summary>
    public void ApplyGameServerDevLevel(int level)
    {
        int prev = DevAdminLevel;
        bool hadAccess = HasDevAccess();
        _gameServerDevKnown = true;
        _devLevelFromGameServer = Mathf.Clamp(level, 0, 5);
        _devFromGameServer = _devLevelFromGameServer >= 1;
        if (hadAccess && !HasDevAccess())
        {
            DevModAccess.OnAccessRevoked();
            return;
        }
        if (HasDevAccess() && DevAdminLevel < prev)
        {
            DevModAccess.OnAdminLevelDemoted(prev, DevAdminLevel);
            return;
        }
        DevModAccess.SyncLocalAdminLevelToPhoton();
    }

    /// <summary>
    /// Clears both sources and the known flag; a zero poll time means the next Update polls at once
    /// if the game transport is ready.
    /// </summary>
    public void ResetDevAccess()
    {
        _devFromProfile = false;
        _devFromGameServer = false;
        _devLevelFromProfile = 0;
        _devLevelFromGameServer = 0;
        _gameServerDevKnown = false;
        _nextDevPollAt = 0f;
    }

    /// <summary>
    /// Throttled to once every 3 s of unscaled time. The timer moves even when the transport is
    /// down, so a reconnect does not cause a burst of checks.
    /// </summary>
    private void PollDevStatusIfNeeded()
    {
        if (Time.unscaledTime < _nextDevPollAt)
            return;
        _nextDevPollAt = Time.unscaledTime + 3f;

        if (gameServerClient == null || !gameServerClient.IsReadyToSend)
            return;

        RequestDevStatusCheck();
    }

    /// <summary>
    /// Раз в 30 с POST check_ban.php — is_banned = 1 или 2 выбивает игрока в Loading.
    /// </summary>
    private void TickBanCheckIfNeeded()
    {
        // Needs a user id and no request in flight. The timer starts at 0, so the first check runs
        // on the first eligible frame, and it is pushed 30 s ahead before the request so failures
        // also wait 30 s.
        if (!SessionManager.HasUserId || _banCheckInFlight) return;
        if (Time.unscaledTime < banCheckTimer) return;
        banCheckTimer = Time.unscaledTime + BAN_CHECK_INTERVAL;
        StartCoroutine(CheckBanStatusCoroutine(SessionManager.ResolveUserId()));
    }

    /// <summary>
    /// Posts user_id as a form and reads is_banned. A ban leaves the match through GameManager, or
    /// sets forceDisconnect when there is none so Update drops the connections. HTTP failures are
    /// ignored, and the in-flight flag is cleared after the request finishes.
    /// </summary>
    private IEnumerator CheckBanStatusCoroutine(int userId)
    {
        // Returns before setting the in-flight flag, so a missing id cannot block later checks.
        if (userId <= 0)
            yield break;

        _banCheckInFlight = true;
        WWWForm form = new WWWForm();
        form.AddField("user_id", userId);
        using (var www = UnityWebRequest.Post(CheckBanUrl, form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var resp = JsonUtility.FromJson<BanCheckResponse>(www.downloadHandler.text);
                    if (resp != null && (resp.is_banned == 1 || resp.is_banned == 2))
                    {
                        Debug.LogWarning("[PSM] Account banned — выход в Loading");
                        if (GameManager.instance != null)
                            GameManager.instance.LeaveMatchAndGoToLoadingScene();
                        else
                            forceDisconnect = true;
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[PSM] ban check parse failed: {ex.Message}");
                }
            }
        }

        _banCheckInFlight = false;
    }
    
    /// <summary>
    /// Retries every second through Invoke until the session has a positive id, then starts the
    /// social connection.
    /// </summary>
    private void LoadUserId()
    {
        myUserId = SessionManager.UserId;
        if (myUserId > 0)
        {
            ConnectToPhotonChat();
        }
        else
        {
            Invoke(nameof(LoadUserId), 1f);
        }
    }

    /// <summary>
    /// The nickname comes from SessionManager.PlayerName, then the stored PlayerName pref, then the
    /// network player's NickName, else an empty string. watchUserIds is added only when non-empty,
    /// and SessionManager adds the auth token.
    /// </summary>
    private JObject BuildRegisterPlayerMessage(JArray watchUserIds = null)
    {
        string nickname = SessionManager.PlayerName;
        if (string.IsNullOrEmpty(nickname))
            nickname = SessionManager.GetStoredString("PlayerName", "");
        if (string.IsNullOrEmpty(nickname) && MultiplayerNetwork.player != null)
            nickname = MultiplayerNetwork.player.NickName;

        var registerData = new JObject
        {
            ["type"] = "register_player",
            ["userId"] = myUserId,
            ["nickname"] = nickname ?? ""
        };
        SessionManager.AddTokenToJObject(registerData);

        if (watchUserIds != null && watchUserIds.Count > 0)
            registerData["watchUserIds"] = watchUserIds;

        return registerData;
    }

    /// <summary>
    /// Replaces any game transport with a new UDP one. MultiplayerSettings can redirect it to a
    /// test host and port: the address is trimmed and used only if not blank, and the port only if
    /// positive.
    /// </summary>
    private void ConnectGameServer()
    {
        if (gameServerClient != null)
            gameServerClient.DestroyWS();

        gameServerClient = new UdpGameTransport();

        string udpHost = gameUdpHost;
        int udpPort = gameUdpPort;
        // Тестовый UDP-адрес из MultiplayerSettings, если включён тестовый сервер.
        MultiplayerSettings mpSettings = MultiplayerSettings.LoadFromResources();
        if (mpSettings != null && mpSettings.ShouldUseTestServer())
        {
            if (!string.IsNullOrWhiteSpace(mpSettings.TestServerAddress))
                udpHost = mpSettings.TestServerAddress.Trim();
            if (mpSettings.TestServerUdpPort > 0)
                udpPort = mpSettings.TestServerUdpPort;
            Debug.LogWarning($"[game-udp] TEST endpoint selected → {udpHost}:{udpPort}");
        }
        // The success path binds ping handlers to the new object, sends a fresh ping so the
        // display is filled, hides the notice if everything is healthy, rebinds the menu, hands
        // the transport to MultiplayerNetwork and registers the player. Failure is only logged;
        // Update retries while in a match context.
        gameServerClient.StartUdpGame(udpHost, udpPort, (success, response) =>
        {
            if (success)
            {
                AttachPingHandlers();
                gameServerClient.ExpireStalePing();
                gameServerClient.SendPing();
                TryHideServerReconnectNotice();
                Menu menu = Menu.Instance;
                if (menu != null)
                    menu.RefreshWebSocketBindings();
                MultiplayerNetwork.Initialize(gameServerClient);
                JObject registerMessage = BuildRegisterPlayerMessage();
                // The game server's register_player_response is handled by
                // OnGameServerDevStatusMessage, which then requests the dev level and starts a
                // room rejoin if one is pending.
                gameServerClient.SendServerMessage(registerMessage, (ok) =>
                {
                    if (!ok)
                        Debug.LogWarning("[game-udp] ⚠️ Ошибка отправки register_player");
                });
            }
            else
            {
                Debug.LogError("[game-udp] ❌ UDP недоступен — WSS game-server.js не используется: " + response);
            }
        });
    }

    /// <summary>
    /// Always builds a new transport; the handler is removed and re-added so it is attached exactly
    /// once even if the same object were reused.
    /// </summary>
    private void ConnectDonationServer()
    {
        if (donationServerClient != null)
            donationServerClient.DestroyWS();
        
        donationServerClient = new UdpGameTransport();
        donationServerClient.on_received -= OnDonationWebSocketMessage;
        donationServerClient.on_received += OnDonationWebSocketMessage;
        
        donationServerClient.StartServer(donationServerUrl, (success, response) =>
        {
            if (success)
            {
                // The register_player_response that comes back makes OnDonationWebSocketMessage
                // request the battle pass catalog.
                JObject registerMessage = BuildRegisterPlayerMessage();
                donationServerClient.SendServerMessage(registerMessage, (ok) =>
                {
                    if (!ok)
                        Debug.LogWarning("[donation-server] ⚠️ Ошибка отправки register_player");
                });
            }
            else
            {
                Debug.LogError($"[donation-server] ❌ Ошибка подключения к {donationServerUrl}: {response}");
            }
        });
    }

    /// <summary>
    /// Set only by HandleAccountChanged when a restart follows an account switch; the other
    /// branches of HandleAccountChanged and ReconnectAfterAccountSwitch clear it.
    /// </summary>
    private bool _deferWsReconnectAfterAccountSwitch;

    /// <summary>
    /// Opens the social transport through the URL loop, restarting any loop in progress. If the
    /// social transport is already up, it only reopens the donation and game transports that are
    /// down.
    /// </summary>
    private void ConnectToPhotonChat()
    {
        if (_deferWsReconnectAfterAccountSwitch)
            return;
        if (isInitialized && webSocketClient != null && webSocketClient.IsReadyToSend)
        {
            if (donationServerClient == null || !donationServerClient.IsReadyToSend)
                ConnectDonationServer();
            if (gameServerClient == null || !gameServerClient.IsReadyToSend)
                ConnectGameServer();
            return;
        }

        if (_socialConnectCoroutine != null)
            StopCoroutine(_socialConnectCoroutine);
        _socialConnectCoroutine = StartCoroutine(ConnectSocialWebSocketRoutine());
    }

    /// <summary>
    /// Tries the three social URLs in order, waiting up to 10 s each in 0.1 s steps with 0.2 s
    /// between tries. A full failure takes about 0.15 + 3 × 10.2 ≈ 30.75 s and then schedules
    /// ReconnectPhotonChat unless a reconnect is already running.
    /// </summary>
    private IEnumerator ConnectSocialWebSocketRoutine()
    {
        if (webSocketClient != null)
        {
            webSocketClient.DestroyWS();
            webSocketClient = null;
            isInitialized = false;
        }

        // A short pause after destroying the old transport before opening a new one.
        yield return new WaitForSeconds(0.15f);

        string[] urls = { webSocketServerUrl, legacyWebSocketServerUrl, legacyWebSocketPlainUrl };

        for (int i = 0; i < urls.Length; i++)
        {
            // Checked before every URL, so an account-switch deferral raised mid-loop stops
            // further attempts.
            if (_deferWsReconnectAfterAccountSwitch)
                yield break;

            webSocketClient = new UdpGameTransport();
            webSocketClient.on_received -= OnWebSocketMessage;
            webSocketClient.on_received += OnWebSocketMessage;

            bool done = false, success = false;
            string response = null;
            string url = urls[i];

            // The callback only sets locals that the wait loop below polls.
            webSocketClient.StartServer(url, (s, r) => { success = s; response = r; done = true; });

            float wait = 10f;
            while (!done && wait > 0f)
            {
                wait -= 0.1f;
                yield return new WaitForSeconds(0.1f);
            }

            // Success needs both the callback result and a transport that reports ready; a success
            // with no ready transport counts as a failure and moves on to the next URL.
            if (success && webSocketClient != null && webSocketClient.IsReadyToSend)
            {
                OnSocialWebSocketConnected();
                _socialConnectCoroutine = null;
                yield break;
            }

            Debug.LogWarning($"[PlayerStatusManager] Social WS [{i + 1}/{urls.Length}] fail {url}: {response}");
            if (webSocketClient != null)
            {
                webSocketClient.DestroyWS();
                webSocketClient = null;
            }
            yield return new WaitForSeconds(0.2f);
        }

        _socialConnectCoroutine = null;
        isInitialized = false;
        Debug.LogError("[PlayerStatusManager] ❌ WebSocket: все URL недоступны");
        if (!tryingReconnect)
            StartCoroutine(ReconnectPhotonChat());
    }

    /// <summary>
    /// Marks the social transport live, resets the registered id until the server confirms, and
    /// allows DoShutdown to run again. It registers with the current watch list, opens the game
    /// transport if needed, always reopens the donation transport, and rebinds Menu and Inventory
    /// to the new transport.
    /// </summary>
    private void OnSocialWebSocketConnected()
    {
        isInitialized = true;
        registeredSocialUserId = 0;
        _shutdownSent = false;
        TryHideServerReconnectNotice();
        AttachPingHandlers();

        JObject registerMessage = BuildRegisterPlayerMessage(
            _statusWatchUserIds.Count > 0
                ? JArray.FromObject(_statusWatchUserIds.ToList())
                : null);

        webSocketClient.SendServerMessage(registerMessage, (success) =>
        {
            if (!success)
            {
                Debug.LogWarning("[PlayerStatusManager] ⚠️ Ошибка отправки register_player");
            }
        });

        if (gameServerClient == null || !gameServerClient.IsReadyToSend)
            ConnectGameServer();
        ConnectDonationServer();

        if (Menu.Instance != null)
            Menu.Instance.RefreshWebSocketBindings();

        // Подписка инвентаря на события соцсервера сразу после подключения
        Inventory inv = Inventory.GetActive();
        if (inv != null)
            inv.TrySubscribeInventoryWsEventsPublic();
    }
    
    /// <summary>
    /// Routes donation traffic. Catalog replies fill the cache and then request account state;
    /// register success requests the catalog; cancellations go only to the battle pass panel;
    /// payment and collection types go to every payment manager found. Other types are ignored.
    /// </summary>
    private void OnDonationWebSocketMessage(string messageType, JObject data)
    {
        if (messageType == "battle_pass_config_response")
        {
            if (string.Equals(data["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
            {
                var config = data["config"] as JObject;
                if (config != null)
                {
                    // Cached as a private clone, and subscribers get a second clone, so neither
                    // side can alter the other's data.
                    cachedBattlePassCatalog = (JObject)config.DeepClone();
                    BattlePassCatalogUpdated?.Invoke((JObject)cachedBattlePassCatalog.DeepClone());
                    // State is requested only after the catalog, because the request needs the
                    // catalog's eventId.
                    RequestBattlePassState();
                }
            }
            else
            {
                Debug.LogError("[BattlePass] Failed to load server catalog: " +
                               (data["message"]?.ToString() ?? "unknown error"));
            }
            return;
        }

        if (messageType == "register_player_response")
        {
            if (string.Equals(data["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
                RequestBattlePassCatalog();
            return;
        }

        if (messageType == "payment_cancelled" || messageType == "payment_cancel_error")
        {
            var battlePass = UnityEngine.Object.FindFirstObjectByType<BattlePassPanelController>(FindObjectsInactive.Include);
            if (battlePass != null)
                battlePass.HandleDonationMessage(messageType, data);
            else
                Debug.LogWarning($"[donation-server] Battle Pass cancellation response '{messageType}' received without a panel.");
            return;
        }

        // Only these six types fall through to the payment managers.
        if (messageType != "payment_created" && messageType != "payment_success" &&
            messageType != "payment_failed" && messageType != "payment_error" &&
            messageType != "collection_progress_response" && messageType != "collection_config_response")
            return;

        // Конвертируем JObject в Dictionary<string, object>
        var dataDict = new Dictionary<string, object>();
        // Values are flattened to strings for the managers' dictionary API; nested objects become
        // their JSON text.
        foreach (var prop in data)
        {
            dataDict[prop.Key] = prop.Value?.ToString() ?? string.Empty;
        }
        if (!dataDict.ContainsKey("type"))
            dataDict["type"] = messageType;

        // Battle pass purchases trigger a full reload of items and currency, since which rewards
        // were granted is not known here.
        if (messageType == "payment_success" &&
            string.Equals(data["orderType"]?.ToString(), "battle_pass", StringComparison.OrdinalIgnoreCase))
        {
            RefreshBattlePassRewardsInInventory();
        }
        
        // Ищем менеджеры платежей и передаем им события
        var goldManager = UnityEngine.Object.FindFirstObjectByType<GoldPurchaseManager>();
        if (goldManager != null)
        {
            goldManager.HandlePaymentMessage(dataDict);
        }
        
        var meowManager = UnityEngine.Object.FindFirstObjectByType<MeowCollectionDonationManager>();
        if (meowManager != null)
        {
            meowManager.HandlePaymentMessage(dataDict);
        }

        var battlePassManager = UnityEngine.Object.FindFirstObjectByType<BattlePassPanelController>(FindObjectsInactive.Include);
        if (battlePassManager != null)
        {
            battlePassManager.HandleDonationMessage(messageType, data);
        }
        
        if (goldManager == null && meowManager == null && battlePassManager == null)
        {
            Debug.LogWarning($"[donation-server] Payment message '{messageType}' received, but no payment managers found");
        }
    }

    /// <summary>
    /// Reloads all items and starts a currency load; when no inventory is active it only logs.
    /// </summary>
    private void RefreshBattlePassRewardsInInventory()
    {
        var inventory = Inventory.GetActive();
        if (inventory == null)
        {
            Debug.LogWarning("[BattlePass] Inventory is not active; granted rewards will appear when inventory loads.");
            return;
        }

        inventory.LoadInventoryFromServer(true);
        StartCoroutine(inventory.LoadCurrencyFromServer());
    }

    /// <summary>
    /// Reloads only what the granted rewards affect: gold or rubles (any case) load currency, any
    /// other non-empty type loads items. For example [gold, skin] loads both, and [gold] loads only
    /// currency.
    /// </summary>
    private void RefreshBattlePassRewardsInInventory(JArray rewardsGranted)
    {
        if (rewardsGranted == null || rewardsGranted.Count == 0)
            return;

        bool loadItems = false;
        bool loadCurrency = false;
        foreach (var reward in rewardsGranted)
        {
            string rewardType = reward?["type"]?.Value<string>();
            if (string.Equals(rewardType, "gold", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rewardType, "rubles", StringComparison.OrdinalIgnoreCase))
                loadCurrency = true;
            else if (!string.IsNullOrEmpty(rewardType))
                loadItems = true;
        }

        var inventory = Inventory.GetActive();
        if (inventory == null)
        {
            if (loadItems || loadCurrency)
                Debug.LogWarning("[BattlePass] Inventory is not active; granted rewards will appear when inventory loads.");
            return;
        }

        if (loadItems)
            inventory.LoadInventoryFromServer(true);
        if (loadCurrency)
            StartCoroutine(inventory.LoadCurrencyFromServer());
    }

    /// <summary>
    /// Sends a fire-and-forget request; the reply comes back as battle_pass_config_response on the
    /// donation handler.
    /// </summary>
    public void RequestBattlePassCatalog()
    {
        if (donationServerClient == null || !donationServerClient.IsReadyToSend)
        {
            Debug.LogWarning("[BattlePass] Donation WebSocket is not ready; cannot request the catalog.");
            return;
        }

        donationServerClient.SendServerMessage(new JObject { ["type"] = "get_battle_pass_config" }, sent =>
        {
            if (!sent)
                Debug.LogError("[BattlePass] Failed to send catalog request to donation server.");
        });
    }

    /// <summary>
    /// Requires a confirmed registration for the current session user, a cached catalog, no request
    /// in flight and a ready social transport. The eventId comes from the catalog, or 1 when the
    /// catalog lacks one.
    /// </summary>
    private void RequestBattlePassState()
    {
        if (registeredSocialUserId <= 0 || registeredSocialUserId != SessionManager.UserId ||
            cachedBattlePassCatalog == null || battlePassStateRequestInProgress || !IsBattlePassStateConnectionReady)
            return;

        battlePassStateRequestInProgress = true;
        var request = new JObject
        {
            ["type"] = "battle_pass_get",
            ["eventId"] = (int?)cachedBattlePassCatalog?["eventId"] ?? 1
        };
        // The reply is cached by OnWebSocketMessage before this callback runs; the callback only
        // clears the in-flight flag and logs failures.
        if (!SendBattlePassRequest(request, response =>
        {
            battlePassStateRequestInProgress = false;
            if (!string.Equals(response["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
                Debug.LogWarning("[BattlePass] Failed to preload account state: " +
                                 (response["message"]?.ToString() ?? "unknown error"), this);
        }))
        {
            // A false return means the request never left, so the flag is cleared here too.
            battlePassStateRequestInProgress = false;
        }
    }

    /// <summary>
    /// Validates the product id and donation readiness, reporting false through onSent when either
    /// fails. amount is 1 when the test flag is set and 0 otherwise.
    /// </summary>
    public void CreateBattlePassPayment(string productId, bool editorYooKassaTest, Action<bool> onSent = null)
    {
        if (string.IsNullOrWhiteSpace(productId))
        {
            Debug.LogError("[BattlePass] Cannot create a payment without a product ID.");
            onSent?.Invoke(false);
            return;
        }

        if (donationServerClient == null || !donationServerClient.IsReadyToSend)
        {
            Debug.LogError("[BattlePass] Donation WebSocket is not connected; payment was not created.");
            onSent?.Invoke(false);
            return;
        }

        donationServerClient.SendServerMessage(new JObject
        {
            ["type"] = "create_payment",
            ["orderType"] = "battle_pass",
            ["productId"] = productId,
            ["amount"] = editorYooKassaTest ? 1 : 0,
            ["editorYooKassaTest"] = editorYooKassaTest
        }, onSent);
    }

    /// <summary>
    /// Same validation pattern as CreateBattlePassPayment; the outcome arrives later as
    /// payment_cancelled or payment_cancel_error on the donation handler.
    /// </summary>
    public void CancelBattlePassPayment(string paymentId, Action<bool> onSent = null)
    {
        if (string.IsNullOrWhiteSpace(paymentId))
        {
            Debug.LogError("[BattlePass] Cannot cancel a payment without its payment ID.");
            onSent?.Invoke(false);
            return;
        }

        if (donationServerClient == null || !donationServerClient.IsReadyToSend)
        {
            Debug.LogError("[BattlePass] Donation WebSocket is not connected; payment cancellation was not sent.");
            onSent?.Invoke(false);
            return;
        }

        donationServerClient.SendServerMessage(new JObject
        {
            ["type"] = "cancel_battle_pass_payment",
            ["paymentId"] = paymentId
        }, onSent);
    }

/// <summary>
/// Handles battle pass replies first and returns, so they never reach the status, friends, promo or
/// chat handlers below. Every other type runs through all later checks in order.
/// </summary>
void OnWebSocketMessage(string messageType, JObject data)
{
    if (messageType == "battle_pass_state_response" ||
        messageType == "battle_pass_claim_response")
    {
        if (string.Equals(data["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
        {
            var rewardsGranted = data["rewardsGranted"] as JArray;
            if (rewardsGranted != null && rewardsGranted.Count > 0)
                RefreshBattlePassRewardsInInventory(rewardsGranted);

            // The state is cached even for another user or event, but the event fires only when
            // both match the session and the current catalog.
            if (messageType == "battle_pass_state_response")
            {
                cachedBattlePassState = (JObject)data.DeepClone();
                cachedBattlePassStateUserId = data["userId"]?.Value<int>() ?? myUserId;
                // The event id comes from the reply, then from the catalog, then 0.
                cachedBattlePassStateEventId = data["eventId"]?.Value<int>()
                    ?? cachedBattlePassCatalog?["eventId"]?.Value<int>() ?? 0;
                if (cachedBattlePassStateUserId == SessionManager.UserId &&
                    cachedBattlePassStateEventId == (cachedBattlePassCatalog?["eventId"]?.Value<int>() ?? -1))
                    BattlePassStateUpdated?.Invoke((JObject)cachedBattlePassState.DeepClone());
            }
        }

        // Pending callbacks run even for error replies, so callers see the failure; an unknown or
        // empty requestId is ignored.
        string requestId = data["requestId"]?.ToString() ?? string.Empty;
        if (requestId.Length > 0 && pendingBattlePassRequests.TryGetValue(requestId, out var callback))
        {
            pendingBattlePassRequests.Remove(requestId);
            if (battlePassRequestTimeouts.TryGetValue(requestId, out var timeoutCoroutine))
            {
                StopCoroutine(timeoutCoroutine);
                battlePassRequestTimeouts.Remove(requestId);
            }
            callback?.Invoke(data);
        }
        return;
    }

    if (messageType == "sync_all_statuses" || messageType == "register_player_response")
    {
        if (!isInitialized)
        {
            SetStatus("online");
        }
    }

    // A successful registration confirms the user id, notifies FcmTokenRegistrar and preloads
    // battle pass state.
    if (messageType == "register_player_response")
    {
        if (string.Equals(data["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
        {
            registeredSocialUserId = myUserId;
            FcmTokenRegistrar.NotifyWebSocketReady();
            RequestBattlePassState();
        }
    }
    
    // Keys are user ids as strings; non-numeric keys and untracked users are skipped.
    if (messageType == "sync_all_statuses")
    {
        JToken statusesToken = data["statuses"];
        if (statusesToken != null && statusesToken.Type == JTokenType.Object)
        {
            JObject statuses = (JObject)statusesToken;
            foreach (var kvp in statuses)
            {
                if (int.TryParse(kvp.Key, out int userId) && ShouldTrackStatusForUser(userId))
                    SetTrackedUserStatus(userId, kvp.Value?.ToString());
            }
        }
    }
    
    // real-time обновления статусов
    if (messageType == "query_status_response")
    {
        // Accepts the id as a JSON integer or a numeric string; SetTrackedUserStatus drops it if
        // the user is not tracked.
        int userId = ParseUserIdFromToken(data["userId"]);
        string status = data["playerStatus"]?.ToString() ?? "offline";

        if (userId > 0)
        {
            SetTrackedUserStatus(userId, status);
            pendingStatusRequests.Remove(userId);
        }
    }

    if (messageType == "query_statuses_response")
    {
        JToken statusesToken = data["statuses"];
        if (statusesToken != null && statusesToken.Type == JTokenType.Object)
        {
            var statuses = (JObject)statusesToken;
            foreach (var kvp in statuses)
            {
                // The pending entry is cleared for every numeric key, even when the user is not
                // tracked and the status is dropped.
                if (int.TryParse(kvp.Key, out int userId))
                {
                    SetTrackedUserStatus(userId, kvp.Value?.ToString());
                    pendingStatusRequests.Remove(userId);
                }
            }
        }
    }
    
    if (messageType == "active_match_room")
	{
		string roomName = data["roomName"]?.ToString() ?? "";
		activeMatchRoom = roomName;
	}
		
	if (messageType == "status_update")
	{
		// Real-time push; it only changes the cache for the local user or watched users.
		int userId = ParseUserIdFromToken(data["userId"]);
		string status = data["status"]?.ToString() ?? "offline";
		
		if (userId > 0 && ShouldTrackStatusForUser(userId))
		{
			SetTrackedUserStatus(userId, status);
			pendingStatusRequests.Remove(userId);
		}
	}

    // Every message that reaches this point is also passed to the friends bridge.
    FriendsRealtimeBridge.HandleWsMessage(messageType, data);

    if (messageType == "activate_promo_code_response")
    {
        var menu = Menu.Instance;
        if (menu != null)
            menu.HandlePromoCodeWsResponse(data);
    }

    if (messageType == "chat_private_message")
    {
        // Приватное сообщение передаём маршрутизатору чата.
        ChatPushRouter.HandlePrivateMessage(data);
    }
    }

    /// <summary>
    /// The local user is always tracked; others only while in the watch set, and ids ≤ 0 never.
    /// </summary>
    private bool ShouldTrackStatusForUser(int userId)
    {
        if (userId <= 0)
            return false;
        if (userId == myUserId)
            return true;
        return _statusWatchUserIds.Contains(userId);
    }

    /// <summary>Отправка произвольного сообщения на основной соц-сервер (для кланов/друзей и т.п.).</summary>
    public void SendSocialMessage(JObject msg, Action<bool> onDone = null)
    {
        // Reports false at once when the social transport is not ready, otherwise onDone gets the
        // transport's send result.
        if (webSocketClient == null || !webSocketClient.IsReadyToSend)
        {
            onDone?.Invoke(false);
            return;
        }
        webSocketClient.SendServerMessage(msg, onDone);
    }

    /// <summary>
    /// Stamps a fresh 32-hex-character requestId onto the caller's request object, registers the
    /// callback with a 12 s timeout, and sends over the social transport. True means the request
    /// was handed to the transport, not that it was answered.
    /// </summary>
    public bool SendBattlePassRequest(JObject request, Action<JObject> onResponse)
    {
        if (request == null)
        {
            Debug.LogError("[BattlePass] Cannot send a null request.", this);
            // Early failures still call onResponse with an error object, so callers handle every
            // outcome in one callback.
            onResponse?.Invoke(new JObject { ["status"] = "error", ["message"] = "Invalid request" });
            return false;
        }

        if (webSocketClient == null || !webSocketClient.IsReadyToSend)
        {
            Debug.LogWarning("[BattlePass] Social WebSocket is not connected; request was not sent.", this);
            onResponse?.Invoke(new JObject { ["status"] = "error", ["message"] = "WebSocket is not connected" });
            return false;
        }

        string requestId = Guid.NewGuid().ToString("N");
        request["requestId"] = requestId;
        // Without a callback nothing is tracked and no timeout starts; the request is sent
        // fire-and-forget.
        if (onResponse != null)
        {
            pendingBattlePassRequests[requestId] = onResponse;
            battlePassRequestTimeouts[requestId] = StartCoroutine(BattlePassRequestTimeout(requestId));
        }
        webSocketClient.SendServerMessage(request, sent =>
        {
            // The pending entry is checked so a reply or timeout that already ran the callback
            // prevents a second call.
            if (sent || !pendingBattlePassRequests.TryGetValue(requestId, out var failedCallback))
                return;

            pendingBattlePassRequests.Remove(requestId);
            if (battlePassRequestTimeouts.TryGetValue(requestId, out var timeoutCoroutine))
            {
                StopCoroutine(timeoutCoroutine);
                battlePassRequestTimeouts.Remove(requestId);
            }
            failedCallback?.Invoke(new JObject
            {
                ["status"] = "error",
                ["message"] = "Failed to send request",
                ["requestId"] = requestId
            });
        });
        return true;
    }

    private IEnumerator BattlePassRequestTimeout(string requestId)
    {
        // Realtime wait, so a zero timeScale does not stall the timeout.
        yield return new WaitForSecondsRealtime(12f);
        if (!pendingBattlePassRequests.TryGetValue(requestId, out var callback))
            yield break;

        pendingBattlePassRequests.Remove(requestId);
        battlePassRequestTimeouts.Remove(requestId);
        callback?.Invoke(new JObject
        {
            ["status"] = "error",
            ["message"] = "Battle Pass request timed out",
            ["requestId"] = requestId
        });
    }

    
    // ================= STATUS =================

    public void SetStatus(string status)
    {
		// Rewrites plain statuses using the remembered lobby. For example lobby|42 stores 42; a
		// later afk is sent as afk|42; online after afk becomes lobby|42; online otherwise clears
		// the lobby id and is sent bare. The result is stored even when it cannot be sent.
		if (myUserId == 0) return;

        if (status.Contains("lobby|"))
            currentLobbyId = ExtractLobbyIdFromStatus(status) ?? "";

        string finalStatus = status;
        if (status == "afk" && !string.IsNullOrEmpty(currentLobbyId))
            finalStatus = "afk|" + currentLobbyId;
        else if (status == "online" && !string.IsNullOrEmpty(currentLobbyId) && currentStatus.StartsWith("afk", StringComparison.Ordinal))
            finalStatus = "lobby|" + currentLobbyId;
        else if (status == "online" && !status.Contains("|") && !string.IsNullOrEmpty(currentLobbyId))
            currentLobbyId = "";

        currentStatus = finalStatus;

        // Sent only after the social transport is initialized; until then the stored status waits
        // for the next SetStatus call, such as Update's room-change resend.
        if (webSocketClient != null && isInitialized)
        {
            var statusData = new JObject
            {
                ["type"] = "set_status",
                ["status"] = finalStatus
            };

            webSocketClient.SendServerMessage(statusData, (success) =>
            {
                if (!success)
                {
                    Debug.LogError("[PlayerStatusManager] Ошибка изменения статуса");
                }
            });
        }
    }

    /// <summary>
    /// Извлекает имя комнаты из статуса.
    /// Формат: "status|roomName" или "status|lobbyId" для лобби
    /// </summary>
    public string ExtractRoomFromStatus(string status)
    {
        // Returns whatever follows the first '|'; for example online|r5 gives r5, online gives
        // null, and afk| gives an empty string.
        if (string.IsNullOrEmpty(status)) return null;

        var parts = status.Split('|');
        if (parts.Length > 1)
        {
            return parts[1];
        }
        return null;
    }

    /// <summary>
    /// Извлекает ID лобби из статуса (если это лобби)
    /// </summary>
    public string ExtractLobbyIdFromStatus(string status)
    {
        // Only lobby and afk prefixes, matched case-sensitively, carry a lobby id, and it is
        // trimmed. For example afk| 7  gives 7, while online|7 gives null.
        if (string.IsNullOrEmpty(status)) return null;

        if (status.Contains("|"))
        {
            var parts = status.Split('|');
            if (parts.Length > 1)
            {
                string potentialLobbyId = parts[1].Trim();
                if (!string.IsNullOrEmpty(potentialLobbyId))
                {
                    // Если статус lobby или afk, то после | идёт ID лобби
                    if (parts[0] == "lobby" || parts[0] == "afk")
                    {
                        return potentialLobbyId;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Проверяет, находится ли пользователь в лобби (не в игровой комнате)
    /// </summary>
    public bool IsPlayerInLobby(int userId)
    {
        // Uses only cached statuses, so an unknown user counts as not in a lobby; both lobby|id
        // and afk|id count.
        if (userStatuses.TryGetValue(userId, out string status))
        {
            // Статус имеет вид "lobby|ID_ЛОББИ"
            if (status.Contains("lobby|"))
            {
                return true;
            }
            // Статус "afk|ID" тоже означает лобби
            if (status.StartsWith("afk|", StringComparison.Ordinal) && !string.IsNullOrEmpty(ExtractRoomFromStatus(status)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Получить только базовый статус без комнаты и ID
    /// </summary>
    public string ExtractBaseStatus(string status)
    {
        // Lower-cased first segment; null or empty counts as offline, so callers can pass any
        // stored value.
        if (string.IsNullOrEmpty(status)) return "offline";
        return status.Split('|')[0].ToLower();
    }

    /// <summary>
    /// Определенный порядок статусов для сортировки (чем меньше число, тем выше в списке)
    /// 1. online
    /// 2. afk
    /// 3. offline
    /// </summary>
    public int GetStatusSortPriority(string status)
    {
        // Lower numbers sort first: online and lobby 0, afk 1, anything else 2.
        string baseStatus = ExtractBaseStatus(status);
        switch (baseStatus)
        {
            case "online": return 0;
            case "lobby": return 0;    // Онлайн и в лобби - одного приоритета
            case "afk": return 1;
            default: return 2; // offline
        }
    }

    /// <summary>
    /// Добавляет ID пользователей в список наблюдения за статусом
    /// </summary>
    public void AddStatusWatchUsers(IEnumerable<int> userIds)
    {
        // Skips non-positive ids and the local user, and the set ignores duplicates. The server
        // learns of the change only through the next register_player or a status query.
        if (userIds == null)
            return;
        foreach (int id in userIds)
        {
            if (id > 0 && id != myUserId)
                _statusWatchUserIds.Add(id);
        }
    }

    /// <summary>
    /// Удаляет пользователя из списка наблюдения за статусом
    /// </summary>
    public void RemoveStatusWatchUser(int userId)
    {
        // Also drops the cached status and any pending query, so a late reply for this user is
        // ignored.
        if (userId <= 0)
            return;
        _statusWatchUserIds.Remove(userId);
        userStatuses.Remove(userId);
        pendingStatusRequests.Remove(userId);
    }

    public void ClearFriendsLocalState()
    {
        // Empties the watch set, cache and pending queries; only the local user stays tracked.
        _statusWatchUserIds.Clear();
        userStatuses.Clear();
        pendingStatusRequests.Clear();
    }

    /// <summary>
    /// Обновить статусы для конкретных пользователей
    /// </summary>
    public void RequestFriendsStatusUpdate(IEnumerable<int> userIds)
    {
        // Does nothing while the social transport is down. The ids are listed once, so a lazy
        // sequence is enumerated a single time, and they are added to the watch set so the replies
        // are accepted.
        if (webSocketClient != null && isInitialized)
        {
            var ids = userIds.ToList();
            AddStatusWatchUsers(ids);
            var queryData = new JObject
            {
                ["type"] = "query_statuses",
                ["userIds"] = JArray.FromObject(ids)
            };

            webSocketClient.SendServerMessage(queryData, (success) =>
            {
                if (!success)
                {
                    Debug.LogError("[PlayerStatusManager] ❌ Ошибка запроса статусов");
                }
            });
        }
    }

    /// <summary>
    /// Returns 0 for a missing token or unparsable text such as abc; callers treat 0 as invalid.
    /// </summary>
    private static int ParseUserIdFromToken(JToken token)
    {
        if (token == null)
            return 0;
        if (token.Type == JTokenType.Integer)
            return token.Value<int>();
        if (int.TryParse(token.ToString(), out int parsed))
            return parsed;
        return 0;
    }

    /// <summary>Обновляет статус отслеживаемого пользователя и уведомляет подписчиков.</summary>
    private void SetTrackedUserStatus(int userId, string status)
    {
        // Null or empty becomes offline. A value equal to the cached one ignoring case is dropped
        // with no event, so Online after online keeps the stored string and fires nothing.
        if (userId <= 0 || !ShouldTrackStatusForUser(userId))
            return;

        if (string.IsNullOrEmpty(status))
            status = "offline";

        if (userStatuses.TryGetValue(userId, out var prev) && string.Equals(prev, status, StringComparison.OrdinalIgnoreCase))
            return;

        userStatuses[userId] = status;
        OnPlayerStatusUpdated?.Invoke(userId, status);
    }

    /// <summary>Пинг соцсервера (друзья/чат/приглашения).</summary>
    public int GetSocialPingMs()
    {
        // Needs at least two accepted samples. A smoothed value of 1 or more is rounded and
        // clamped to 1..2000; otherwise the latest raw sample is returned.
        if (_socialPingSampleCount < 2)
            return 0;

        if (_smoothedSocialPingMs >= 1f)
            return Mathf.Clamp(Mathf.RoundToInt(_smoothedSocialPingMs), 1, 2000);

        return Mathf.Max(0, _socialPingMs);
    }

    /// <summary>
    /// 0 outside a room; otherwise the minimum of the sample window clamped to 1..2000, not the
    /// smoothed value.
    /// </summary>
    public int GetGamePingMs()
    {
        if (!MultiplayerNetwork.inRoom || _gamePingSampleCount < 1)
            return 0;

        return Mathf.Clamp(
            GetPingMinMs(_gamePingSamples, _gamePingSampleCount, _gamePingMs),
            1, 2000);
    }

    /// <summary>Сброс показа пинга игрового сервера до свежего замера (вход в комнату).</summary>
    public void ResetGamePingOnRoomJoin()
    {
        // Clears the game samples and the smoothing so the first ping from the new room is not
        // blended with the old one.
        _gamePingMs = 0;
        _smoothedGamePingMs = -1f;
        _gamePingSampleCount = 0;
        _gamePingSampleIndex = 0;
        Array.Clear(_gamePingSamples, 0, _gamePingSamples.Length);
        _pingMeasureTimer = 0f;
        gameServerClient?.ResetPingDisplay();
    }

    /// <summary>В матче показываем игровой пинг, в меню — соцсервер.</summary>
    public int GetMenuDisplayPingMs()
    {
        // The match ping is used only in a gameplay scene, inside a room, and once a game sample
        // exists; otherwise the social ping is used. A smoothed value wins, else it falls back to
        // the getters.
        bool inMatch = isInGame && MultiplayerNetwork.inRoom && _gamePingMs > 0;
        float smoothed = inMatch ? _smoothedGamePingMs : _smoothedSocialPingMs;
        if (smoothed >= 0f)
            return Mathf.Clamp(Mathf.RoundToInt(smoothed), 1, 2000);

        if (!inMatch)
            return GetSocialPingMs();
        return GetGamePingMs();
    }

    /// <summary>
    /// Binds each ping event to the current transport object exactly once, unsubscribing the old
    /// object first so a replaced transport no longer reports.
    /// </summary>
    private void AttachPingHandlers()
    {
        if (webSocketClient != null && !ReferenceEquals(webSocketClient, _pingSocialBound))
        {
            if (_pingSocialBound != null)
                _pingSocialBound.on_ping_received -= OnSocialPingReceived;
            webSocketClient.on_ping_received += OnSocialPingReceived;
            _pingSocialBound = webSocketClient;
        }

        if (gameServerClient != null && !ReferenceEquals(gameServerClient, _pingGameBound))
        {
            if (_pingGameBound != null)
                _pingGameBound.on_ping_received -= OnGamePingReceived;
            gameServerClient.on_ping_received += OnGamePingReceived;
            _pingGameBound = gameServerClient;
        }

        AttachDevStatusHandler();
    }

    /// <summary>
    /// Same rebind pattern for game-server messages; skipped when the current transport is already
    /// bound.
    /// </summary>
    private void AttachDevStatusHandler()
    {
        if (gameServerClient == null || ReferenceEquals(gameServerClient, _devStatusBound))
            return;

        if (_devStatusBound != null)
            _devStatusBound.on_received -= OnGameServerDevStatusMessage;
        gameServerClient.on_received += OnGameServerDevStatusMessage;
        _devStatusBound = gameServerClient;
    }

    /// <summary>
    /// Handles game-server control messages: dev_status sets the level, using isDeveloper → 5 when
    /// adminLevel is not positive; register success requests the dev check and resumes a pending
    /// room rejoin; admin_kick or account_banned leave the match.
    /// </summary>
    private void OnGameServerDevStatusMessage(string messageType, JObject data)
    {
        if (data == null)
            return;

        if (messageType == "dev_status")
        {
            int level = data["adminLevel"]?.Value<int>() ?? 0;
            if (level <= 0)
            {
                bool isDev = data["isDeveloper"]?.Value<bool>() ?? false;
                if (isDev)
                    level = 5;
            }
            ApplyGameServerDevLevel(level);
            // Resyncs unconditionally, including when ApplyGameServerDevLevel took the revoke or
            // demote path.
            DevModAccess.SyncLocalAdminLevelToPhoton();
            return;
        }

        if (messageType == "register_player_response")
        {
            string status = data["status"]?.ToString();
            if (string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
            {
                RequestDevStatusCheck();
                TryStartGameRoomReconnect();
            }
            return;
        }

        if (messageType == "admin_kick" || messageType == "account_banned")
        {
            string reason = data["reason"]?.ToString();
            if (GameManager.instance != null)
                GameManager.instance.LeaveMatchAndGoToLoadingScene();
        }
    }

    /// <summary>
    /// Fire-and-forget; the answer arrives as dev_status on the handler above.
    /// </summary>
    public void RequestDevStatusCheck()
    {
        if (gameServerClient == null || !gameServerClient.IsReadyToSend)
            return;

        gameServerClient.SendServerMessage(new JObject { ["type"] = "check_dev" }, _ => { });
    }

    /// <summary>
    /// Starts a rejoin only when a room name was saved, GameManager still reports being in game,
    /// and no rejoin is already running.
    /// </summary>
    private void TryStartGameRoomReconnect()
    {
        if (string.IsNullOrEmpty(_gameReconnectRoomName) ||
            GameManager.instance == null ||
            !GameManager.instance.Ingame ||
            _gameReconnectJoinCoroutine != null)
            return;

        _gameReconnectJoinCoroutine = StartCoroutine(RejoinGameRoomAfterReconnect(_gameReconnectRoomName));
    }

    /// <summary>
    /// Unsubscribes the dev handler from whichever transport it was bound to.
    /// </summary>
    private void DetachDevStatusHandler()
    {
        if (_devStatusBound != null)
            _devStatusBound.on_received -= OnGameServerDevStatusMessage;
        _devStatusBound = null;
    }

    /// <summary>
    /// Unsubscribes both ping handlers and the dev handler and forgets the bound objects, so the
    /// next AttachPingHandlers binds afresh.
    /// </summary>
    private void DetachPingHandlers()
    {
        if (_pingSocialBound != null)
            _pingSocialBound.on_ping_received -= OnSocialPingReceived;
        if (_pingGameBound != null)
            _pingGameBound.on_ping_received -= OnGamePingReceived;
        DetachDevStatusHandler();
        _pingSocialBound = null;
        _pingGameBound = null;
    }

    /// <summary>
    /// Menu listeners are notified only outside gameplay scenes, so the social ping does not
    /// replace the match ping there.
    /// </summary>
    private void OnSocialPingReceived(int pingMs)
    {
        ApplyPingSample(
            ref _socialPingMs,
            pingMs,
            _socialPingSamples,
            ref _socialPingSampleCount,
            ref _socialPingSampleIndex,
            ref _smoothedSocialPingMs,
            notifyMenu: !isInGame);
    }

    /// <summary>
    /// Always notifies listeners; inside a room it also pushes the local stats and refreshes the
    /// scoreboard pings.
    /// </summary>
    private void OnGamePingReceived(int pingMs)
    {
        ApplyPingSample(
            ref _gamePingMs,
            pingMs,
            _gamePingSamples,
            ref _gamePingSampleCount,
            ref _gamePingSampleIndex,
            ref _smoothedGamePingMs,
            notifyMenu: true);

        if (MultiplayerNetwork.inRoom)
            ScoreboardPlayerStats.SyncLocalPlayerStats();

        if (InGameUI.instance != null)
            InGameUI.instance.RefreshTDMScoreboardPingsOnly();
    }

    /// <summary>После загрузки карты транспорт ещё помнит старый RTT — сначала expire, потом новый ping.</summary>
    public void ResetGamePingAfterMapLoad()
    {
        // Clears the game samples and sets the timer to the full interval, so the next
        // TickPingMeasurements sends at once; a ping is also sent now if in a match with a usable
        // transport.
        _gamePingMs = 0;
        _smoothedGamePingMs = -1f;
        _gamePingSampleCount = 0;
        _gamePingSampleIndex = 0;
        Array.Clear(_gamePingSamples, 0, _gamePingSamples.Length);
        // Следующий тик сразу отправит замер.
        _pingMeasureTimer = pingMeasureIntervalSec;

        if (_pingGameBound != null)
        {
            _pingGameBound.ExpireStalePing();
            if (isInGame && MultiplayerNetwork.inRoom && gameServerClient != null &&
                (gameServerClient.IsUdpPingReady || gameServerClient.IsReadyToSend))
            {
                gameServerClient.SendPing();
            }
        }
    }

    /// <summary>
    /// Filters and smooths one echo: clamp to 1..2000, skip during map loading, drop samples of 900
    /// ms or more, reject sudden spikes, then store it in the ring and blend a representative value
    /// into the smoothed ping.
    /// </summary>
    private void ApplyPingSample(
        ref int latestMs,
        int pingMs,
        int[] samples,
        ref int sampleCount,
        ref int sampleIndex,
        ref float smoothedMs,
        bool notifyMenu)
    {
        pingMs = Mathf.Clamp(pingMs, 1, 2000);

        // Во время загрузки карты замеры не учитываем.
        if (GameManager.instance != null && GameManager.instance.IsMapLoadingScreenActive())
            return;

        if (pingMs >= 900)
            return;

        // Первое эхо без истории — отбрасываем порог 1.5 с.
        if (sampleCount == 0 && pingMs >= 1500)
        {
            latestMs = 0;
            smoothedMs = -1f;
            return;
        }

        // Spike filter with two or more samples and smoothing above 20 ms: for example smoothed 40
        // gives a cap of 90, so 95 is dropped (more than 90 and more than 35 over), while 85 is
        // kept.
        if (sampleCount >= 2 && smoothedMs > 20f)
        {
            float jumpCap = smoothedMs * 2.25f;
            if (pingMs > jumpCap && (pingMs - smoothedMs) > 35f)
                return;
        }

        latestMs = pingMs;
        samples[sampleIndex] = pingMs;
        // The ring fills slots 0..4 before wrapping, so the first sampleCount slots always hold
        // exactly the stored samples.
        sampleIndex = (sampleIndex + 1) % samples.Length;
        if (sampleCount < samples.Length)
            sampleCount++;

        int minMs = GetPingMinMs(samples, sampleCount, pingMs);
        int medianMs = GetPingMedianMs(samples, sampleCount, pingMs);
        // On mobile the lower of minimum and median is used, elsewhere the minimum.
        int representative = Application.isMobilePlatform ? Mathf.Min(minMs, medianMs) : minMs;
        // Game samples follow changes faster; for example a social smoothed 50 with a
        // representative 30 becomes 50 + (30 − 50) × 0.35 = 43.
        float blend = samples == _gamePingSamples ? 0.65f : 0.35f;
        smoothedMs = smoothedMs < 0f
            ? representative
            : Mathf.Lerp(smoothedMs, representative, blend);

        if (notifyMenu)
            OnDisplayPingUpdated?.Invoke(Mathf.RoundToInt(smoothedMs));
    }

    /// <summary>
    /// Sorts a copy of the used slots and takes the upper middle; for example [10, 20, 30, 40]
    /// gives index 2, which is 30.
    /// </summary>
    private static int GetPingMedianMs(int[] samples, int sampleCount, int fallback)
    {
        if (sampleCount <= 0)
            return Mathf.Max(1, fallback);

        var sorted = new int[sampleCount];
        for (int i = 0; i < sampleCount; i++)
            sorted[i] = samples[i];
        Array.Sort(sorted);
        return sorted[sorted.Length / 2];
    }

    /// <summary>
    /// Minimum of the used slots, at least 1; the fallback is used only when there are no samples.
    /// </summary>
    private static int GetPingMinMs(int[] samples, int sampleCount, int fallback)
    {
        if (sampleCount <= 0)
            return Mathf.Max(1, fallback);

        int min = samples[0];
        for (int i = 1; i < sampleCount; i++)
            min = Mathf.Min(min, samples[i]);
        return Mathf.Max(1, min);
    }

    /// <summary>
    /// Counts unscaled time, so keepalives continue while paused. It pings the game transport
    /// inside a room and the social transport otherwise.
    /// </summary>
    private void TickPingMeasurements()
    {
        _pingMeasureTimer += Time.unscaledDeltaTime;
        if (_pingMeasureTimer < pingMeasureIntervalSec)
            return;
        _pingMeasureTimer = 0f;

        if (MultiplayerNetwork.inRoom)
            SendGameKeepAliveIfNeeded();
        else
            SendLobbyKeepAliveIfNeeded();
    }

    /// <summary>Каждый раз отправляем ping, даже если старое эхо ещё ждёт ответа.</summary>
    public void SendGameKeepAliveIfNeeded()
    {
        // Expires the previous ping before each send, so a lost echo never blocks later
        // measurements.
        if (!MultiplayerNetwork.inRoom)
            return;
        if (gameServerClient != null &&
            (gameServerClient.IsUdpPingReady || gameServerClient.IsReadyToSend))
        {
            gameServerClient.ExpireStalePing();
            gameServerClient.SendPing();
            return;
        }
    }

    /// <summary>Периодический ping соцсервера — чтобы в лобби/меню обновлялся пинг после выхода из матча.</summary>
    private void SendLobbyKeepAliveIfNeeded()
    {
        // Skipped during map loading, when ApplyPingSample would discard the result anyway.
        if (GameManager.instance != null && GameManager.instance.IsMapLoadingScreenActive())
            return;

        if (webSocketClient != null && webSocketClient.IsReadyToSend)
        {
            webSocketClient.ExpireStalePing();
            webSocketClient.SendPing();
        }
    }

    /// <summary>
    /// Per-frame driver. It polls ping, dev and ban, resends the status on a room change, handles
    /// forceDisconnect, then runs the social, donation and game reconnect checks and the
    /// unexpected-menu guard, in that order.
    /// </summary>
    private void Update()
    {
        gameServerClient?.PollUdpPing();
        PollDevStatusIfNeeded();
        TickBanCheckIfNeeded();
        TickPingMeasurements();

        string currentRoom = MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null
            ? MultiplayerNetwork.room.Name
            : null;

        // Joining or leaving a room resends the stored status so the server sees the change.
        if (currentRoom != lastRoomName)
        {
            lastRoomName = currentRoom;
            SetStatus(currentStatus);
        }

        // Acts once on the rising edge: the social transport is destroyed and the network
        // disconnected; the next branch re-arms it when the flag drops.
        if (forceDisconnect && !wasForceDisconnect)
        {
            wasForceDisconnect = true;
            if (webSocketClient != null) webSocketClient.DestroyWS();
            MultiplayerNetwork.Disconnect();
        }

        if (!forceDisconnect)
            wasForceDisconnect = false;

        bool socialSocketDead = webSocketClient == null || !webSocketClient.IsReadyToSend;
        // This branch runs only when the social transport is dead and no URL loop is active. While
        // a loop runs, the else branch below resets the retry counters.
        if (myUserId > 0 && !forceDisconnect && _socialConnectCoroutine == null && socialSocketDead)
        {
            if (Time.realtimeSinceStartup >= _suppressReconnectUiUntil)
                RefreshServerReconnectNotice();

            // Attempts are spaced by reconnectDelay in scaled time. For example with 3 s and a
            // 3-try limit, the third attempt also shows the no-connect panel and restarts the
            // count.
            if (!tryingReconnect && Time.time - lastReconnectAttempt > reconnectDelay)
            {
                tryingReconnect = true;
                lastReconnectAttempt = Time.time;
                severeDisconnectTries++;
                StartCoroutine(ReconnectPhotonChatAndPUN());

                if (severeDisconnectTries >= maxSevereDisconnectTries)
                {
                    ShowNoConnectPanel();
                    severeDisconnectTries = 0;
                }
            }
        }
        else
        {
            // Hides the notice only if it is not the no-connect panel; that panel is closed by its
            // own buttons.
            if (!_showingNoConnectPanel)
                TryHideServerReconnectNotice();

            tryingReconnect = false;
            severeDisconnectTries = 0;
        }

        // Реконнект donation-server при обрыве
        if (isInitialized && myUserId > 0)
        {
            bool donationSocketDead = donationServerClient == null || !donationServerClient.IsReadyToSend;
            // Retries the donation transport at most every 5 s; the coroutine waits another 3 s
            // before reconnecting.
            if (donationSocketDead && !tryingDonationReconnect && Time.time - lastDonationReconnectAttempt > 5f)
            {
                tryingDonationReconnect = true;
                lastDonationReconnectAttempt = Time.time;
                StartCoroutine(ReconnectDonationServer());
            }
        }
        
        // Реконнект игрового сервера
        bool inGameContext = isInitialized && myUserId > 0 && (isInGame || MultiplayerNetwork.inRoom);
        bool gameSocketDead = gameServerClient == null || !gameServerClient.IsReadyToSend;
        bool needGameReconnect = inGameContext && gameSocketDead;

        // Saves the room only on the first dead frame of a match, which starts the 20 s recovery
        // clock.
        if (needGameReconnect && string.IsNullOrEmpty(_gameReconnectRoomName))
        {
            if (MultiplayerNetwork.inRoom &&
                GameManager.instance != null &&
                GameManager.instance.Ingame)
            {
                _gameReconnectRoomName = MultiplayerNetwork.room?.Name ?? "";
                _gameReconnectStartedAt = Time.realtimeSinceStartup;
                _gameReconnectFailureShown = false;
                Debug.Log("[game-reconnect] Saved room before transport recovery: " + _gameReconnectRoomName);
            }
        }

        // After 20 realtime seconds without rejoining, recovery is abandoned and the failure
        // dialog is shown.
        if (!string.IsNullOrEmpty(_gameReconnectRoomName) &&
            !_gameReconnectFailureShown &&
            _gameReconnectStartedAt >= 0f &&
            Time.realtimeSinceStartup - _gameReconnectStartedAt >= GAME_RECONNECT_TIMEOUT_SECONDS)
        {
            FailGameReconnect();
        }

        if (needGameReconnect && Time.realtimeSinceStartup >= _suppressReconnectUiUntil)
            RefreshServerReconnectNotice();

        // Game reconnects are spaced 5 realtime seconds apart and stop once failure has been
        // shown.
        if (needGameReconnect &&
            !_gameReconnectFailureShown &&
            !tryingGameServerReconnect &&
            Time.realtimeSinceStartup - lastGameServerReconnectAttempt > 5f)
        {
            tryingGameServerReconnect = true;
            lastGameServerReconnectAttempt = Time.realtimeSinceStartup;
            _gameServerReconnectCoroutine = StartCoroutine(ReconnectGameServer());
        }

        // Защита от неожиданного возврата в меню
        if (isInGame && currentScene != "MainMenu")
        {
            var activeScene = SceneManager.GetActiveScene();
            if (activeScene.name == "MainMenu")
            {
                Debug.LogWarning("Unexpected return to MainMenu from game scene!");
                StartCoroutine(HandleUnexpectedMenuReturn());
            }
        }
    }

    /// <summary>
    /// Waits 0.1 s, then reloads the recorded gameplay scene only if the network is still connected
    /// and in a room.
    /// </summary>
    private IEnumerator HandleUnexpectedMenuReturn()
    {
        yield return new WaitForSeconds(0.1f);

        if (MultiplayerNetwork.connected && MultiplayerNetwork.inRoom)
        {
            // Пытаемся вернуться в игру только если были в комнате
            SceneManager.LoadScene(currentScene);
        }
    }

    /// <summary>
    /// After the delay it destroys the social and game transports if they are not ready and always
    /// destroys the donation transport, then restarts the social URL loop, which reopens the others
    /// on success.
    /// </summary>
    private IEnumerator ReconnectPhotonChatAndPUN()
    {
        yield return new WaitForSeconds(reconnectDelay);

        if (webSocketClient != null && !webSocketClient.IsReadyToSend)
        {
            webSocketClient.DestroyWS();
            webSocketClient = null;
            isInitialized = false;
        }
        if (gameServerClient != null && !gameServerClient.IsReadyToSend) { gameServerClient.DestroyWS(); gameServerClient = null; }
        if (donationServerClient != null) { donationServerClient.DestroyWS(); donationServerClient = null; }

        ConnectToPhotonChat();
        // Cleared right after starting the loop; the loop coroutine handle being set then keeps
        // Update from starting another attempt.
        tryingReconnect = false;
    }
    
    /// <summary>
    /// Retry used after the URL loop exhausts every address; it waits reconnectDelay and then
    /// restarts the loop.
    /// </summary>
    private IEnumerator ReconnectPhotonChat()
    {
        yield return new WaitForSeconds(reconnectDelay);
        ConnectToPhotonChat();
        tryingReconnect = false;
    }
    
    /// <summary>
    /// Waits 3 s, then rebuilds the donation transport and allows Update to schedule the next
    /// attempt.
    /// </summary>
    private IEnumerator ReconnectDonationServer()
    {
        yield return new WaitForSeconds(3f); // Короткая задержка между попытками
        ConnectDonationServer();
        tryingDonationReconnect = false;
    }
    
    /// <summary>
    /// Waits 3 realtime seconds and rebuilds the game transport, unless recovery was abandoned
    /// meanwhile; the rejoin follows from the register_player_response.
    /// </summary>
    private IEnumerator ReconnectGameServer()
    {
        yield return new WaitForSecondsRealtime(3f);
        if (_gameReconnectFailureShown)
        {
            tryingGameServerReconnect = false;
            _gameServerReconnectCoroutine = null;
            yield break;
        }
        if (gameServerClient != null) gameServerClient.DestroyWS();
        gameServerClient = null;
        ConnectGameServer();
        tryingGameServerReconnect = false;
        _gameServerReconnectCoroutine = null;
    }

    /// <summary>
    /// Rejoins the saved room after a short settle: prepares the network, sets up the loading
    /// transition and sends JoinRoom, then waits until in the room, failed or 20 s after the room
    /// was saved.
    /// </summary>
    private IEnumerator RejoinGameRoomAfterReconnect(string roomName)
    {
        yield return new WaitForSecondsRealtime(0.35f);

        if (string.IsNullOrEmpty(roomName) ||
            GameManager.instance == null ||
            !GameManager.instance.Ingame ||
            _gameReconnectFailureShown)
        {
            _gameReconnectJoinCoroutine = null;
            yield break;
        }

        MultiplayerNetwork.PrepareForReconnect();
        GameManager.instance.SetRequestedRoomName(roomName);
        GameManager.instance.BeginRoomJoinTransition();
        if (GameManager.instance.LoadingScreenPanel != null)
            GameManager.instance.LoadingScreenPanel.SetActive(true);

        Debug.Log("[game-reconnect] Rejoining room '" + roomName + "' without gameplay leave");
        if (!MultiplayerNetwork.JoinRoom(roomName))
        {
            Debug.LogWarning("[game-reconnect] JoinRoom could not be sent for '" + roomName + "'");
            _gameReconnectJoinCoroutine = null;
            yield break;
        }

        // Times out from when recovery began, not from the join, so slow transport recovery leaves
        // less time here.
        while (!MultiplayerNetwork.inRoom &&
               !_gameReconnectFailureShown &&
               _gameReconnectStartedAt >= 0f &&
               Time.realtimeSinceStartup - _gameReconnectStartedAt < GAME_RECONNECT_TIMEOUT_SECONDS)
        {
            yield return null;
        }

        // On success it clears recovery state, waits for the map session, then places the local
        // player: a spectator in a bomb round that defers spawns, otherwise a respawn if missing
        // in other modes.
        if (MultiplayerNetwork.inRoom)
        {
            _gameReconnectRoomName = "";
            _gameReconnectStartedAt = -1f;
            _gameReconnectFailureShown = false;
            Debug.Log("[game-reconnect] Rejoined room '" + roomName + "'");
            HideDisconnectPanels();

            while (GameManager.instance != null && !GameManager.instance.IsMapSessionReady())
                yield return null;

            // После возврата в комнату: наблюдатель в режиме бомбы или респаун игрока.
            BombManager bm0 = BombManager.Instance;
            string phase = bm0 != null ? bm0.ServerPhase : "";
            if (GameManager.instance != null && GameManager.instance.IsBombGameMode() &&
                BombManager.ShouldDeferMidRoundSpawn())
            {
                BombManager.EnterMidRoundJoinSpectator();
                Debug.Log("[game-reconnect] BM reconnect entered spectator for phase '" + phase + "'");
            }
            else if (GameManager.instance != null &&
                     !GameManager.instance.IsStalkerGameModeActive() &&
                     !GameManager.instance.IsNew2027GameMode() &&
                     !GameManager.instance.IsLocalPlayerSpawnedInWorld())
            {
                string team = MultiplayerNetwork.assignedTeam;
                if (string.IsNullOrEmpty(team) && MultiplayerNetwork.player != null)
                    team = MultiplayerNetwork.player.GetTeam().ToString();
                // The team comes from the assigned team, then the network player's team, and
                // defaults to red when unknown or none.
                if (string.IsNullOrEmpty(team) || string.Equals(team, "none", StringComparison.OrdinalIgnoreCase))
                    team = "red";
                Debug.Log("[game-reconnect] TDM local player missing after rejoin — respawning team=" + team);
                GameManager.instance.SpawnPlayer(team);
            }
        }
        else if (!_gameReconnectFailureShown)
        {
            Debug.LogWarning("[game-reconnect] Rejoin timeout for '" + roomName + "'");
        }

        _gameReconnectJoinCoroutine = null;
    }
    /// <summary>
    /// Runs once per recovery: clears recovery state, stops the reconnect and rejoin coroutines,
    /// leaves the room, clears GameManager.Ingame and shows a dialog whose confirm goes to the
    /// loading scene.
    /// </summary>
    private void FailGameReconnect()
    {
        if (_gameReconnectFailureShown)
            return;

        _gameReconnectFailureShown = true;
        _gameReconnectRoomName = "";
        _gameReconnectStartedAt = -1f;
        tryingGameServerReconnect = false;
        if (_gameServerReconnectCoroutine != null)
        {
            StopCoroutine(_gameServerReconnectCoroutine);
            _gameServerReconnectCoroutine = null;
        }
        if (_gameReconnectJoinCoroutine != null)
        {
            StopCoroutine(_gameReconnectJoinCoroutine);
            _gameReconnectJoinCoroutine = null;
        }

        if (MultiplayerNetwork.inRoom)
            MultiplayerNetwork.LeaveRoom();
        MultiplayerNetwork.PrepareForReconnect();

        GameManager gameManager = GameManager.instance;
        if (gameManager != null)
            gameManager.Ingame = false;
        HideDisconnectPanels();
        // Marks a blocking panel as shown so RefreshServerReconnectNotice does not replace the
        // failure dialog.
        _showingNoConnectPanel = true;

        NoticeManager noticeManager = NoticeManager.Resolve();
        if (noticeManager == null)
        {
            Debug.LogError("[game-reconnect] Cannot show failure dialog: NoticeManager is unavailable.");
            return;
        }
        noticeManager.ShowGameReconnectFailed(() =>
        {
            _showingNoConnectPanel = false;
            if (gameManager != null)
                gameManager.LeaveMatchAndGoToLoadingScene();
        });
    }


    private IEnumerator HandleSevereDisconnect()
    {
        yield return new WaitForSeconds(reconnectDelay);
        ShowNoConnectPanel();
    }
        private void RefreshServerReconnectNotice()
    {
        // Shows the reconnect notice only after 2 s of continuous loss; for example a drop at t =
        // 10 shows it from t = 12. The title and body depend on which of the social and game
        // transports is lost.
        if (_showingNoConnectPanel)
            return;

        bool socialLost = webSocketClient == null || !webSocketClient.IsReadyToSend;
        // The game transport counts as lost only in a match context, so a dead game transport in
        // the menu does not raise the notice.
        bool gameLost = isInitialized && myUserId > 0 && (isInGame || MultiplayerNetwork.inRoom)
                        && (gameServerClient == null || !gameServerClient.IsReadyToSend);

        if (!socialLost && !gameLost)
        {
            TryHideServerReconnectNotice();
            return;
        }

        if (_disconnectDetectedAt < 0f)
            _disconnectDetectedAt = Time.realtimeSinceStartup;

        if (Time.realtimeSinceStartup - _disconnectDetectedAt < RECONNECT_PANEL_SHOW_DELAY)
            return;

        string title;
        string body;
        if (socialLost && gameLost)
        {
            title = "Серверы перезапускаются";
            body = "websocket-server.js и game-udp.js были перезапущены.\nПодождите — идёт автоматическое переподключение.";
        }
        else if (socialLost)
        {
            title = "Социальный сервер недоступен";
            body = "websocket-server.js перезапущен или недоступен.\nДрузья, чат и кланы подключатся снова через несколько секунд.";
        }
        else
        {
            title = "Игровой сервер недоступен";
            body = "game-udp.js перезапущен или недоступен.\nВосстанавливаем соединение с матчем...";
        }

        _showingReconnectPanel = true;
        // Refreshed every call while disconnected, so the minimum-show time counts from the last
        // refresh.
        _reconnectPanelShownAt = Time.realtimeSinceStartup;
        NoticeManager nm = NoticeManager.Resolve();
        nm?.ShowReconnecting(title, body);
        if (connectionLostPanel != null)
            connectionLostPanel.SetActive(true);
    }

    /// <summary>
    /// Hides only when both transports are healthy; otherwise it leaves the panels as they are.
    /// </summary>
    private void TryHideServerReconnectNotice()
    {
        bool socialLost = webSocketClient == null || !webSocketClient.IsReadyToSend;
        bool gameLost = isInitialized && myUserId > 0 && (isInGame || MultiplayerNetwork.inRoom)
                        && (gameServerClient == null || !gameServerClient.IsReadyToSend);
        if (socialLost || gameLost)
            return;
        HideDisconnectPanels();
    }

    private void ShowReconnectingPanel()
    {
        RefreshServerReconnectNotice();
    }
    
    private void HideDisconnectPanels()
    {
        // Always reset first, so the next disconnect waits the full show delay again even if
        // hiding is postponed below.
        _disconnectDetectedAt = -1f;
        if (!_showingReconnectPanel && !_showingNoConnectPanel)
            return;

        // Не прячем «Ошибка подключения» раньше минимального показа — иначе кадр-моргание.
        if (_showingReconnectPanel && _reconnectPanelShownAt > 0f &&
            Time.realtimeSinceStartup - _reconnectPanelShownAt < RECONNECT_PANEL_MIN_SHOW)
            return;

        _showingReconnectPanel = false;
        _showingNoConnectPanel = false;
        _reconnectPanelShownAt = -1f;

        NoticeManager.Instance?.HideConnectPanels();

        if (connectionLostPanel != null)
            connectionLostPanel.SetActive(false);
    }

    /// <summary>
    /// Shows the blocking no-connect panel once. Retry clears the counters, shows the reconnecting
    /// notice and restarts the full reconnect; quit closes the application.
    /// </summary>
    private void ShowNoConnectPanel()
    {
        if (_showingNoConnectPanel)
            return;

        _showingNoConnectPanel = true;
        _showingReconnectPanel = false;
        _reconnectPanelShownAt = -1f;

        if (connectionLostPanel != null)
            connectionLostPanel.SetActive(true);
        
        NoticeManager.Instance?.ShowNoConnect(
            () =>
            {
                _showingNoConnectPanel = false;
                severeDisconnectTries = 0;
                tryingReconnect = false;
                NoticeManager.Instance?.ShowReconnecting();
                _showingReconnectPanel = true;
                StartCoroutine(ReconnectPhotonChatAndPUN());
            },
            () =>
            {
                Application.Quit();
            }
        );
    }


    // ================= STATUS HELPERS =================

    public string GetPlayerStatus(int targetUserId)
    {
        // The local user's own status comes from currentStatus. An unknown user is added to the
        // watch list and queried once while the social transport is up, and "offline" is returned
        // until the reply updates the cache.
        if (targetUserId == myUserId)
            return currentStatus;

        if (userStatuses.TryGetValue(targetUserId, out string status))
            return status;

        // Если статус не известен, делаем запрос на сервер ТОЛЬКО если еще не было запроса
        if (webSocketClient != null && isInitialized)
        {
            AddStatusWatchUsers(new[] { targetUserId });
            if (!pendingStatusRequests.Contains(targetUserId))
            {
                pendingStatusRequests.Add(targetUserId);
                var queryData = new JObject
                {
                    ["type"] = "query_status",
                    ["userId"] = targetUserId
                };
                webSocketClient.SendServerMessage(queryData, (success) =>
                {
                    if (!success)
                    {
                        // Clearing the pending entry on send failure lets the next call try again.
                        pendingStatusRequests.Remove(targetUserId);
                        Debug.LogError($"[PlayerStatusManager] ❌ Ошибка запроса статуса для {targetUserId}");
                    }
                });
            }
        }


        return "offline";
    }

    /// <summary>Короткий русский статус для мини-панели (3–11 символов).</summary>
    public string GetShortRussianStatus(string status)
    {
        // Maps the base status to short labels: online, afk, lobby, and anything else as not in
        // game.
        switch (ExtractBaseStatus(status).ToLowerInvariant())
        {
            case "online": return "В сети";
            case "afk": return "Отошёл";
            case "lobby": return "В лобби";
            default: return "Не в игре";
        }
    }

    /// <summary>
    /// Appends the room only for online and afk; an afk|id status therefore shows its lobby id as
    /// the room. The text is translated last, after the room is added.
    /// </summary>
    public string GetRussianStatus(string status, int userId = 0)
    {
        string baseStatus = ExtractBaseStatus(status);
        string roomName = ExtractRoomFromStatus(status);
        string result = baseStatus switch
        {
            "online" => "Онлайн",
            "afk" => "Отошёл",
            "lobby" => "В лобби",
            _ => "Не в сети"
        };

        // Добавляем информацию о комнате, если игрок не в лобби
        if (!string.IsNullOrEmpty(roomName) && (baseStatus == "online" || baseStatus == "afk"))
        {
            result += " (комната: " + roomName + ")";
        }
        return GameLocalization.Translate(result);
    }

    /// <summary>
    /// Configurable colors for online, afk and offline; lobby uses a fixed color.
    /// </summary>
    public Color GetStatusColor(string status)
    {
        switch (ExtractBaseStatus(status).ToLower())
        {
            case "online": return onlineColor;
            case "afk": return afkColor;
            case "lobby": return new Color(0.2f, 0.8f, 1f); // Голубой цвет для лобби
            default: return offlineColor;
        }
    }

    /// <summary>
    /// Ignored until the social transport is initialized; focus sends online and losing focus sends
    /// afk, which SetStatus turns into afk|lobby when in a lobby.
    /// </summary>
    void OnApplicationFocus(bool hasFocus)
    {
        if (!isInitialized) return;
        SetStatus(hasFocus ? "online" : "afk");
    }

    /// <summary>
    /// Pausing sends afk and resuming sends online, under the same initialized check as focus.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (!isInitialized) return;
        SetStatus(pause ? "afk" : "online");
    }

    /// <summary>
    /// Makes DoShutdown run once per social connection; it is reset on each successful connection.
    /// </summary>
    private bool _shutdownSent = false;

    /// <summary>Единая процедура отключения. Safe to call multiple times.</summary>
    private void DoShutdown(string caller)
    {
        // Idempotent goodbye: the flag is set before the check, so a call without an initialized
        // social transport also blocks later ones. Order matters: leave room, game room and lobby,
        // send offline, pause 200 ms for the packets, then destroy all transports.
        if (_shutdownSent) return;
        _shutdownSent = true;

        if (!isInitialized || webSocketClient == null)
            return;

        // Покидаем комнату (синхронно — сокет ещё открыт)
        string roomToLeave = MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null
            ? MultiplayerNetwork.room.Name
            : lastRoomName;
        if (!string.IsNullOrEmpty(roomToLeave))
            webSocketClient.SendPhotonRoomLeave(roomToLeave, myUserId.ToString());

        // Покидаем игровой сервер ДО уничтожения game-socket (иначе комната висит на сервере).
        if (gameServerClient != null && gameServerClient.IsReadyToSend)
        {
            if (MultiplayerNetwork.inRoom)
                MultiplayerNetwork.LeaveRoom();
            else
                gameServerClient.SendLeaveRoomBestEffort();
        }

        // Выходим из лобби (если в лобби)
        if (!string.IsNullOrEmpty(currentLobbyId))
        {
            webSocketClient.SendServerMessage(new JObject { ["type"] = "leave_lobby" });
            currentLobbyId = "";
        }

        // Отправка offline-статуса до закрытия сокета
        webSocketClient.SendServerMessage(new JObject { ["type"] = "set_status", ["status"] = "offline" });

        // Даём 200мс на передачу пакета по сети
        System.Threading.Thread.Sleep(200);

        // Уничтожаем сокет явно (DestroyWS), чтобы он не закрывался в фоне после выхода из приложения
        webSocketClient.DestroyWS();

        // Поддерживающие подключения тоже закрываем явно.
        if (gameServerClient != null) gameServerClient.DestroyWS();
        if (donationServerClient != null) donationServerClient.DestroyWS();
    }

    // OnApplicationQuit: вызывается при закрытии приложения
    private void OnApplicationQuit()
    {
        // Shutdown also runs from OnDestroy; the flag makes the second call a no-op.
        DoShutdown("OnApplicationQuit");
    }
    
    /// <summary>
    /// Stops through Instance, so it depends on the live singleton; the reference is nulled either
    /// way.
    /// </summary>
    private static void SafeStopCoroutine(ref Coroutine routine)
    {
        if (routine == null)
            return;
        if (Instance != null)
            Instance.StopCoroutine(routine);
        routine = null;
    }

    /// <summary>
    /// Only the live instance stashes its assets and clears Instance; duplicates destroyed in Awake
    /// reach DoShutdown uninitialized, so they send nothing.
    /// </summary>
    void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;

        if (Instance == this)
        {
            BootstrapCache.CaptureFrom(this);
            Instance = null;
        }

        DoShutdown("OnDestroy");
    }


    
    // ==========================================
    // НОВАЯ СИСТЕМА ФАЗ МЕНЮ
    // ==========================================
    
    /// <summary>
    /// Воспроизведение лупа Preloader (бесконечный цикл с плавным стартом)
    /// </summary>
    public void PlayPreloaderMusic()
    {
        // Starts the loading loop at base volume 1 once. In lightweight mode no overlays are
        // played; otherwise the first overlay is added now and MonitorPreloaderLoops adds layers
        // after each loop.
        if (isPreloaderPlaying)
        {
            return;
        }
        
        AudioSource source = GetAudioSource(LOADING_MUSIC_SOURCE); // Используем источник Loading для Preloader
        if (source != null && preloaderLoopClip != null)
        {
            SetMusicSourceVolume(source, 1f);
            preloaderLoopCount = 0;
            source.clip = preloaderLoopClip;
            source.loop = true;
            source.Play();
            preloaderLoopStartTime = Time.time;
            isPreloaderPlaying = true;
            
            if (preloaderMonitorCoroutine != null)
            {
                StopCoroutine(preloaderMonitorCoroutine);
                preloaderMonitorCoroutine = null;
            }

            if (useLightweightMenuAudio)
            {
                // В лайт-режиме не держим preloader overlay —
                // оставляем только основной луп.
                StopOverlaySources();
                return;
            }

            // Запускаем мониторинг переключений лупов
            if (preloaderMonitorCoroutine != null)
            {
                StopCoroutine(preloaderMonitorCoroutine);
            }
            AddPreloaderOverlays(1);
            preloaderMonitorCoroutine = StartCoroutine(MonitorPreloaderLoops());
        }
    }
    
    /// <summary>
    /// Мониторинг лупов Preloader (переключения слоёв после каждого лупа)
    /// </summary>
    private IEnumerator MonitorPreloaderLoops()
    {
        // Waits one clip length in scaled time per loop. Trace: start adds overlay pass 1, after
        // one length count 1 adds pass 1 again, after two lengths count 2 also adds the
        // background.
        while (isPreloaderPlaying && preloaderLoopClip != null)
        {
            // Ждём конец текущего лупа
            yield return new WaitForSeconds(preloaderLoopClip.length);
            
            if (!isPreloaderPlaying)
            {
                yield break;
            }
            
            preloaderLoopCount++;
            
            AddPreloaderOverlays(preloaderLoopCount);
        }
    }
    
    /// <summary>
    /// Добавляет слои оверлея для Preloader
    /// </summary>
    private void AddPreloaderOverlays(int loopNum)
    {
        // Each call restarts the foreground overlay with clip 0 at base 0.7. From pass 2 a
        // background clip at index 1 or 2 is added; Random.Range's upper bound is exclusive, so
        // with two clips only index 1 is possible.
        if (useLightweightMenuAudio || preloaderOverlayClips == null || preloaderOverlayClips.Length == 0)
        {
            return;
        }
        
        AudioSource foregroundSource = menuMusicOverlaySources[0];
        AudioSource backgroundSource = menuMusicOverlaySources[1];
        
        if (foregroundSource != null)
        {
            // Передний оверлей = клип 0
            foregroundSource.Stop();
            foregroundSource.clip = preloaderOverlayClips[0];
            foregroundSource.loop = true;
            SetMusicSourceVolume(foregroundSource, 0.7f);
            foregroundSource.time = 0f; // Начинаем сразу
            foregroundSource.Play();
        }
        
        // Со 2-го лупа добавляем задний слой
        if (loopNum >= 2 && backgroundSource != null && preloaderOverlayClips.Length > 1)
        {
            int backgroundClipIndex = UnityEngine.Random.Range(1, Mathf.Min(3, preloaderOverlayClips.Length));
            backgroundSource.Stop();
            backgroundSource.clip = preloaderOverlayClips[backgroundClipIndex];
            backgroundSource.loop = true;
            SetMusicSourceVolume(backgroundSource, 0.7f);
            backgroundSource.time = 0f; // Начинаем сразу
            backgroundSource.Play();
        }
    }
    
    /// <summary>
    /// Запуск системы фаз основного меню (фаза 1 и фаза 2 с оверлеями)
    /// </summary>
    private void StartMenuPhaseSystem()
    {
        // Останавливаем и обнуляем все источники перед стартом новой музыки
        if (menuPhaseMonitorCoroutine != null)
        {
            // Stops the previous monitor so two monitors never switch phases.
            StopCoroutine(menuPhaseMonitorCoroutine);
            menuPhaseMonitorCoroutine = null;
        }

        // Unmutes and silences the main source and stops the overlays, then plays the current
        // phase and starts a fresh phase monitor.
        AudioSource mainSource = GetAudioSource(MAIN_MUSIC_SOURCE); // Main
        AudioSource ovSource0 = menuMusicOverlaySources[0]; // Foreground overlay
        AudioSource ovSource1 = menuMusicOverlaySources[1]; // Background overlay

        // Обязательно убираем mute с источников, если они были выключены сценой Loading
        if (mainSource != null) mainSource.mute = false;
        if (ovSource0 != null) ovSource0.mute = false;
        if (ovSource1 != null) ovSource1.mute = false;
        
        AudioSource fbSource = GetAudioSource(MAIN_MUSIC_SOURCE); // Main
        if (fbSource != null)
        {
            fbSource.Stop();
            fbSource.clip = null; // Сбрасываем клип
            SetMusicSourceVolume(fbSource, 0f);
            fbSource.time = 0f;
        }
        StopOverlaySources();
        
        PlayMenuPhase(currentMenuPhase);
        
        // Запускаем мониторинг для переключения фаз
        menuPhaseMonitorCoroutine = StartCoroutine(MonitorMenuPhases());
    }
    
    /// <summary>
    /// Воспроизведение указанной фазы меню (1 или 2)
    /// </summary>
    private void PlayMenuPhase(int phase)
    {
        // Plays the phase clip once from the start with a 1.5 s fade-in to base 1 and adds a fresh
        // overlay; a missing clip is logged and nothing plays.
        AudioClip clip = (phase == 1) ? mainMenuClip1 : mainMenuClip2;
        if (clip == null)
        {
            Debug.LogError($"[Audio] Menu phase {phase} clip is null!");
            return;
        }

        AudioSource source = GetAudioSource(MAIN_MUSIC_SOURCE);
        if (source != null)
        {
            source.Stop();
            source.clip = null; // Сбрасываем клип для надежности
            source.clip = clip;
            source.loop = false; // Без зацикливания
            SetMusicSourceVolume(source, 0f);
            source.time = 0f;
            source.Play();

            StartCoroutine(FadeInSource(source));

            // Всегда добавляем оверлей
            AddMenuPhaseOverlays();
        }
    }
    
    /// <summary>
    /// Добавляет случайные оверлеи для фазы меню
    /// </summary>
    private void AddMenuPhaseOverlays()
    {
        // In lightweight mode the overlays are stopped; otherwise one random overlay of the
        // current phase plays non-looping on overlay 0, fading in to 0.7.
        if (useLightweightMenuAudio)
        {
            // В лайт-режиме избегаем тяжелых foreground-слоев для экономии памяти/CPU.
            StopOverlaySources();
            return;
        }
        
        AudioClip[] overlays = (currentMenuPhase == 1) ? menuOverlayClips1 : menuOverlayClips2;
        if (overlays == null || overlays.Length == 0)
        {
            return;
        }
        
        // Ставим один случайный оверлей
        int overlayIndex = UnityEngine.Random.Range(0, overlays.Length);

        AudioSource ovSource0 = menuMusicOverlaySources[0];
        if (ovSource0 != null)
        {
            ovSource0.Stop();
            ovSource0.clip = null; // Сбрасываем клип для надежности
            ovSource0.clip = overlays[overlayIndex];
            ovSource0.loop = false; // Без зацикливания, так как длина подобрана под квант
            SetMusicSourceVolume(ovSource0, 0f);
            ovSource0.time = 0f;
            ovSource0.Play();
            StartCoroutine(FadeInSource(ovSource0, 0.7f));
        }
    }
    
    /// <summary>
    /// Мониторинг фаз меню (контроль таймера квантов)
    /// </summary>
    private IEnumerator MonitorMenuPhases()
    {
        // Пока активно главное меню, по окончании трека фазы переключаемся на другую фазу.
        while (SceneManager.GetActiveScene().name == "MainMenu")
        {
            // Loops while MainMenu is active, waiting one clip length in scaled time per phase.
            // For example 60 s and 45 s clips switch at 60, 105 and 165 s; without a clip it
            // checks again every second.
            AudioClip currentClip = (currentMenuPhase == 1) ? mainMenuClip1 : mainMenuClip2;
            if (currentClip != null)
            {
                float phaseDuration = currentClip.length;
                yield return new WaitForSeconds(phaseDuration);
                
                // Переключаем фазу
                currentMenuPhase = (currentMenuPhase == 1) ? 2 : 1;
                
                // Фейдим и меняем трек
                PlayMenuPhase(currentMenuPhase);
            }
            else
            {
                yield return new WaitForSeconds(1f);
            }
        }
    }
    
    // ==========================================
    // СКРИПТ ЗАТУХАНИЯ
    // ==========================================

    /// <summary>
    /// Плавное нарастание обоих источников одновременно
    /// </summary>
    private IEnumerator FadeInBothSources(AudioSource main, AudioSource overlay, float duration = 1.5f)
    {
        if (main == null || overlay == null) yield break;
        
        SetMusicSourceVolume(main, 0f);
        SetMusicSourceVolume(overlay, 0f);
        
        float time = 0f;
        while (time < duration)
        {
            time += Time.deltaTime;
            float progress = time / duration;
            float vol = Mathf.Lerp(0f, 1f, progress);
            
            SetMusicSourceVolume(main, vol);
            SetMusicSourceVolume(overlay, vol);
            yield return null;
        }
        
        SetMusicSourceVolume(main, 1f);
        SetMusicSourceVolume(overlay, 1f);
    }
    /// <summary>
    /// Плавное нарастание одного AudioSource.
    /// </summary>
    private IEnumerator FadeInSource(AudioSource source, float maxVolume = 1f, float duration = 1.5f)
    {
        // Fades over unscaled time from 0 to maxVolume. Music sources are written through the base
        // map, so musicVolume still scales them; when duration is 0 the loop is skipped and the
        // target is set at once.
        if (source == null)
            yield break;

        float time = 0f;
        while (time < duration)
        {
            time += Time.unscaledDeltaTime;
            float progress = duration > 0f ? time / duration : 1f;
            float volume = Mathf.Lerp(0f, maxVolume, progress);

            if (IsMusicSource(source))
                SetMusicSourceVolume(source, volume);
            else
                source.volume = volume;

            yield return null;
        }

        if (IsMusicSource(source))
            SetMusicSourceVolume(source, maxVolume);
        else
            source.volume = maxVolume;
    }

    /// <summary>Persistent loop while a match confirmation requirement is active.</summary>
    private AudioSource GetOrCreateMatchConfirmPanelSource()
    {
        // Created lazily as a looping child of this object and reused for every later
        // confirmation.
        if (matchConfirmPanelSource != null)
            return matchConfirmPanelSource;

        var go = new GameObject("MatchConfirmPanelAudio");
        go.transform.SetParent(transform);
        matchConfirmPanelSource = go.AddComponent<AudioSource>();
        matchConfirmPanelSource.playOnAwake = false;
        matchConfirmPanelSource.loop = true;
        matchConfirmPanelSource.ignoreListenerVolume = false;
        if (masterAudioMixerGroup != null)
            matchConfirmPanelSource.outputAudioMixerGroup = masterAudioMixerGroup;
        DontDestroyOnLoad(go);
        return matchConfirmPanelSource;
    }

    /// <summary>
    /// Ducking saves volumes once, on the first call, and sets playing sources to 35% of the saved
    /// value, so repeated calls do not compound: a saved 0.8 gives 0.28 each time. Un-ducking
    /// restores every saved value.
    /// </summary>
    public void SetMenuMusicDuckedForMatchConfirm(bool ducked)
    {
        AudioSource mainSource = GetAudioSource(MAIN_MUSIC_SOURCE);
        AudioSource ovSource0 = menuMusicOverlaySources[0];
        AudioSource ovSource1 = menuMusicOverlaySources[1];

        if (ducked)
        {
            if (!menuMusicDuckedByMatch)
            {
                menuMusicDuckedByMatch = true;
                menuMusicBeforeDuck[0] = mainSource != null ? mainSource.volume : 1f;
                menuMusicBeforeDuck[1] = ovSource0 != null ? ovSource0.volume : 1f;
                menuMusicBeforeDuck[2] = ovSource1 != null ? ovSource1.volume : 1f;
            }

            if (mainSource != null && mainSource.isPlaying)
                mainSource.volume = menuMusicBeforeDuck[0] * 0.35f;
            if (ovSource0 != null && ovSource0.isPlaying)
                ovSource0.volume = menuMusicBeforeDuck[1] * 0.35f;
            if (ovSource1 != null && ovSource1.isPlaying)
                ovSource1.volume = menuMusicBeforeDuck[2] * 0.35f;
        }
        else
        {
            if (!menuMusicDuckedByMatch)
                return;

            menuMusicDuckedByMatch = false;
            if (mainSource != null)
                mainSource.volume = menuMusicBeforeDuck[0];
            if (ovSource0 != null)
                ovSource0.volume = menuMusicBeforeDuck[1];
            if (ovSource1 != null)
                ovSource1.volume = menuMusicBeforeDuck[2];
        }
    }

    /// <summary>
    /// Idempotent: it sets the clip and clamped volume and starts playback only when stopped.
    /// </summary>
    public void PlayMatchConfirmPanelLoop()
    {
        if (matchConfirmPanelLoopClip == null)
            return;

        AudioSource source = GetOrCreateMatchConfirmPanelSource();
        if (source == null)
            return;

        if (source.clip != matchConfirmPanelLoopClip)
            source.clip = matchConfirmPanelLoopClip;
        source.volume = Mathf.Clamp01(matchConfirmPanelLoopVolume);
        if (!source.isPlaying)
            source.Play();
    }

    /// <summary>
    /// Stops only when playing; the source and its clip are kept for the next call.
    /// </summary>
    public void StopMatchConfirmPanelLoop()
    {
        if (matchConfirmPanelSource != null && matchConfirmPanelSource.isPlaying)
            matchConfirmPanelSource.Stop();
    }

    /// <summary>Источник лупа начисления опыта.</summary>
    private AudioSource GetOrCreateMatchXpGainLoopSource()
    {
        // Same lazy looping-source pattern as the confirmation loop.
        if (matchXpGainLoopSource != null)
            return matchXpGainLoopSource;

        var go = new GameObject("MatchXpGainLoopAudio");
        go.transform.SetParent(transform);
        matchXpGainLoopSource = go.AddComponent<AudioSource>();
        matchXpGainLoopSource.playOnAwake = false;
        matchXpGainLoopSource.loop = true;
        matchXpGainLoopSource.ignoreListenerVolume = false;
        if (masterAudioMixerGroup != null)
            matchXpGainLoopSource.outputAudioMixerGroup = masterAudioMixerGroup;
        DontDestroyOnLoad(go);
        return matchXpGainLoopSource;
    }

    /// <summary>
    /// Same play-once rule as PlayMatchConfirmPanelLoop, with the XP gain clip and clamped volume.
    /// </summary>
    public void PlayMatchXpGainLoop()
    {
        if (matchXpGainLoopClip == null)
            return;

        AudioSource source = GetOrCreateMatchXpGainLoopSource();
        if (source == null)
            return;

        if (source.clip != matchXpGainLoopClip)
            source.clip = matchXpGainLoopClip;
        source.volume = Mathf.Clamp01(matchXpGainLoopVolume);
        if (!source.isPlaying)
            source.Play();
    }

    public void StopMatchXpGainLoop()
    {
        if (matchXpGainLoopSource != null && matchXpGainLoopSource.isPlaying)
            matchXpGainLoopSource.Stop();
    }

    /// <summary>Одиночный щелчок на фазе появления карточек (слоты «взять»).</summary>
    public void PlayMatchRewardCardSound()
    {
        // Plays on shared source 2 like PlayUiSound but keeps the source's current volume and
        // settings, so the clamped scale multiplies whatever volume that source has.
        if (matchRewardCardClip == null)
            return;

        AudioSource source = GetAudioSource(OVERLAY_SOURCE_1);
        if (source == null)
            return;

        source.loop = false;
        source.PlayOneShot(matchRewardCardClip, Mathf.Clamp01(matchRewardCardVolume));
    }

    /// <summary>
    /// Принудительное обновление громкости для новой сцены
    /// Вызывать при смене сцены, если нужно сразу применить новые настройки
    /// </summary>
    public void ApplyAudioSettingsFromMixer(float masterVolume, float musicVolume)
    {
        // Forwards both values to the static appliers, which clamp them.
        ApplyMasterVolume(masterVolume);
        ApplyMusicVolume(musicVolume);
    }
    
    /// <summary>
    /// Запускает музыку главного меню
    /// </summary>
    public void SwitchToMenuMusic()
    {
        // Создаём main источник если его ещё нет
        if (GetAudioSource(MAIN_MUSIC_SOURCE) == null)
        {
            // Recreates the main slot if it was lost, so the phase system has a source to play on.
            var mainSource = new GameObject("AppMusicSource");
            mainSource.transform.SetParent(this.transform);
            audioSources[MAIN_MUSIC_SOURCE] = mainSource.AddComponent<AudioSource>();
            audioSources[MAIN_MUSIC_SOURCE].playOnAwake = false;
        }

        AudioSource mainSource2 = GetAudioSource(MAIN_MUSIC_SOURCE);
        if (mainSource2.mute) mainSource2.mute = false;

        // Always restarts from phase 1.
        currentMenuPhase = 1;
        StartMenuPhaseSystem();
    }

    private IEnumerator SwitchAppMusicSmooth(AudioClip newClip)
    {
        // Заглушка для устаревшего метода
        yield break;
    }

    /// <summary>
    /// Плавный переход между треками в основном меню
    /// </summary>
    public void CrossfadeToMenuMusic()
    {
        // Создаём новый источник для меню (если его нет)
        if (GetAudioSource(MAIN_MUSIC_SOURCE) == null)
        {
            var mainSource = new GameObject("AppMusicSource");
            mainSource.transform.SetParent(this.transform);
            audioSources[MAIN_MUSIC_SOURCE] = mainSource.AddComponent<AudioSource>();
            audioSources[MAIN_MUSIC_SOURCE].playOnAwake = false;
            audioSources[MAIN_MUSIC_SOURCE].loop = true;
        }

        // Starts the menu phases, then fades out the loading music if it is still playing.
        currentMenuPhase = 1; // Начинаем с первой фазы
        StartMenuPhaseSystem();

        // Если Loading всё ещё играет — плавно его останавливаем
        if (GetAudioSource(LOADING_MUSIC_SOURCE) != null && GetAudioSource(LOADING_MUSIC_SOURCE).isPlaying)
        {
            StartCoroutine(FadeOutLoadingMusicOnly());
        }
    }

    /// <summary>
    /// Плавное затухание только Loading музыки
    /// </summary>
    private IEnumerator FadeOutLoadingMusicOnly()
    {
        // Fades the loading music over musicTransitionDuration in scaled time. The actual start
        // volume is turned back into a base value, for example 0.4 at music 0.5 gives base 0.8, so
        // the fade keeps the music scaling.
        float duration = musicTransitionDuration;
        float time = 0f;

        float loadingStartVol = GetAudioSource(LOADING_MUSIC_SOURCE) != null && GetAudioSource(LOADING_MUSIC_SOURCE).isPlaying ? GetAudioSource(LOADING_MUSIC_SOURCE).volume : 0f;

        while (time < duration)
        {
            float progress = time / duration;

            if (GetAudioSource(LOADING_MUSIC_SOURCE) != null && GetAudioSource(LOADING_MUSIC_SOURCE).isPlaying)
                SetMusicSourceVolume(GetAudioSource(LOADING_MUSIC_SOURCE), Mathf.Lerp(musicVolume > 0f ? loadingStartVol / musicVolume : 0f, 0f, progress));

            time += Time.deltaTime;
            yield return null;
        }

        // Stops the source at the end if it is still playing.
        if (GetAudioSource(LOADING_MUSIC_SOURCE) != null && GetAudioSource(LOADING_MUSIC_SOURCE).isPlaying)
        {
            SetMusicSourceVolume(GetAudioSource(LOADING_MUSIC_SOURCE), 0f);
            GetAudioSource(LOADING_MUSIC_SOURCE).Stop();
        }
    }

    /// <summary>
    /// Плавный переход между треками (оба затухают и нарастают одновременно)
    /// </summary>
    private IEnumerator CrossfadeMusicCoroutine()
    {
        // Заглушка для устаревшего метода
        yield break;
    }

    // ==========================================
    // HELPER МЕТОДЫ
    // ==========================================

    /// <summary>
    /// Выход из аккаунта с отключением всех систем
    /// </summary>
    public void LogoutAndDisconnect()
    {
        // Отправляем offline статус только если WebSocket готов
        if (webSocketClient != null && isInitialized)
        {
            // The offline status is sent only if the social transport is initialized, and the
            // transport is destroyed in the send callback after the attempt.
            var statusData = new JObject
            {
                ["type"] = "set_status",
                ["status"] = "offline"
            };

            webSocketClient.SendServerMessage(statusData, (success) =>
            {
                if (!success)
                {
                    Debug.LogError("[PlayerStatusManager] ❌ Ошибка отправки offline статуса");
                }
                // Закрываем WebSocket только после отправки данных
                if (webSocketClient != null)
                {
                    webSocketClient.DestroyWS();
                }
            });
        }

        // Local state turns offline at once, before the send callback runs.
        isInitialized = false;
        currentStatus = "offline";
    }

    /// <summary>
    /// Получает комнату игрока (для локального игрока возвращает текущую комнату)
    /// </summary>
    public string GetPlayerRoom(int userId)
    {
        // Known only for the local user while in a room; other users give null.
        if (userId == myUserId && MultiplayerNetwork.inRoom)
        {
            // Возвращаем имя текущей комнаты, если она есть
            return MultiplayerNetwork.room?.Name;
        }
        return null; // Для других игроков не можем определить комнату
    }

    /// <summary>
    /// On joining a room, applies the saved FPS choice, defaulting to 60 for a missing or invalid
    /// index, and resends the status.
    /// </summary>
    void OnJoinedRoom()
    {
        // Применяем FPS при входе в комнату
        int index = PlayerPrefs.GetInt(FPS_INDEX_KEY, 1); // Default 60
        int target = 60;
        if (index >= 0 && index < availableFps.Length)
            target = availableFps[index];
            
        ApplyFpsSettings(target);

        SetStatus(currentStatus);
    }

    /// <summary>
    /// Tells the social server which room was left, using lastRoomName, then resends the status.
    /// </summary>
    void OnLeftRoom()
    {
        // Отправляем запрос на выход из комнаты на сервер
        if (webSocketClient != null && !string.IsNullOrEmpty(lastRoomName))
        {
            string userIdString = myUserId.ToString(); // Просто userId
            webSocketClient.SendPhotonRoomLeave(lastRoomName, userIdString);
        }

        SetStatus(currentStatus);
    }

    /// <summary>
    /// Checks once a second; only a change to a positive id is acted on, so a change to 0 is not
    /// handled here.
    /// </summary>
    private IEnumerator CheckUserIdRoutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(1f);
            
            int currentUserId = SessionManager.UserId;
            if (currentUserId != myUserId)
            {
                if (currentUserId > 0)
                {
                    HandleAccountChanged(currentUserId);
                }
            }
        }
    }
    
    /// <summary>
    /// Marks the user offline in the cache and fires the event, but only if that user is tracked.
    /// </summary>
    private void SetUserOffline(int userId)
    {
        SetTrackedUserStatus(userId, "offline");
    }

    /// <summary>
    /// Smoothed ping, rounded, for display; social samples fire it only outside gameplay scenes,
    /// game samples always.
    /// </summary>
    public event Action<int> OnDisplayPingUpdated;
    public event Action<int, string> OnPlayerStatusUpdated;

    /// <summary>
    /// Turns off vSync so the target rate applies and clamps it to 30..240; for example 20 gives 30
    /// and 300 gives 240. Then the mobile texture settings are reapplied.
    /// </summary>
    public void ApplyFpsSettings(int targetFps)
    {
        // Даем пользователю полный выбор частоты, но гарантируем явный лимит кадров.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = Mathf.Clamp(targetFps, 30, 240);

        Debug.Log($"[FPS] Requested={targetFps}, applied={Application.targetFrameRate}, " +
                    $"display={Screen.currentResolution.refreshRateRatio.value:F1}Hz, mobile={Application.isMobilePlatform}");

        ApplyMobileVideoSettings();
    }

    /// <summary>
    /// Mobile only. The quality index, default 2 and clamped to 0..4, sets the mip limit 3/2/1/0,
    /// LOD 2 for 0–1, 1 for 2 and 0 for higher, 4× AA only at 4, and anisotropy off, on from 2 and
    /// forced at 4.
    /// </summary>
    private void ApplyMobileVideoSettings()
    {
        int qualityIndex = Mathf.Clamp(PlayerPrefs.GetInt("TextureQualityIndex", 2), 0, 4);
        if (!Application.isMobilePlatform)
            return;

        // Мобильные GPU чувствительны к VRAM: ограничиваем mip-уровни и LOD.
        int textureLimit = qualityIndex switch
        {
            0 => 3, // Low
            1 => 2, // Medium
            2 => 1, // Balanced
            _ => 0  // High
        };

        QualitySettings.globalTextureMipmapLimit = textureLimit;
        QualitySettings.maximumLODLevel = qualityIndex <= 1 ? 2 : (qualityIndex == 2 ? 1 : 0);
        QualitySettings.antiAliasing = qualityIndex >= 4 ? 4 : 0;
        QualitySettings.anisotropicFiltering = qualityIndex >= 4
            ? AnisotropicFiltering.ForceEnable
            : (qualityIndex >= 2 ? AnisotropicFiltering.Enable : AnisotropicFiltering.Disable);
    }

    /// <summary>
    /// Falls back to index 1, which is 60 FPS, when the stored index is out of range.
    /// </summary>
    private void ApplyStoredFpsSettings()
    {
        int targetIndex = PlayerPrefs.GetInt(FPS_INDEX_KEY, 1);
        if (targetIndex < 0 || targetIndex >= availableFps.Length)
            targetIndex = 1;
        ApplyFpsSettings(availableFps[targetIndex]);
    }

    /// <summary>
    /// Any one weak spec enables lightweight audio: at most 4096 MB RAM, at most 1024 MB VRAM, or
    /// at most 6 cores. Zero readings are ignored, so for example 8 GB, 2 GB and 4 cores still
    /// returns true.
    /// </summary>
    private bool ShouldUseLightweightMenuAudio()
    {
        int memoryMb = SystemInfo.systemMemorySize; // может вернуть 0
        int gpuMemoryMb = SystemInfo.graphicsMemorySize;
        int cpuCores = SystemInfo.processorCount;

        // Системная память до 4 GB включительно
        bool chkLowMemory = memoryMb > 0 && memoryMb <= 4096;
        // Видеопамять до 1 GB включительно
        bool chkLowGpuMemory = gpuMemoryMb > 0 && gpuMemoryMb <= 1024;
        // До 6 ядер включительно
        bool chkLowCpuCapacity = cpuCores > 0 && cpuCores <= 6;

        return chkLowMemory || chkLowGpuMemory || chkLowCpuCapacity;
    }

    /// <summary>
    /// Stops both overlay layers, drops their clips and sets their base volume to 0.
    /// </summary>
    private void StopOverlaySources()
    {
        AudioSource fSource = menuMusicOverlaySources[0];
        AudioSource bSource = menuMusicOverlaySources[1];

        if (fSource != null)
        {
            fSource.Stop();
            fSource.clip = null;
            SetMusicSourceVolume(fSource, 0f);
        }

        if (bSource != null)
        {
            bSource.Stop();
            bSource.clip = null;
            SetMusicSourceVolume(bSource, 0f);
        }
    }
    /// <summary>
    /// Ignores destroyed or non-singleton instances and additive loads. It records the scene,
    /// resets timeScale in MainMenu and Loading, resends online, reapplies FPS, then picks menu
    /// phases, the preloader loop, or silence.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // ── Guard 1: объект уже уничтожен или это не активный экземпляр ──
        // В Unity после Destroy C#-обёртка не становится null — нужен явный гвард.
        if (!(bool)(UnityEngine.Object)this || Instance != this)
        {
            return;
        }

        // ── Guard 2: Additive-сцену игнорируем: это не возврат в меню и не перезапуск. ──
        if (mode == LoadSceneMode.Additive)
        {
            return;
        }

        ApplyMasterVolume(masterVolume);
        currentScene = scene.name;
        // Any scene other than these three counts as gameplay, which enables match ping display
        // and the game reconnect context.
        isInGame = scene.name != "MainMenu" && scene.name != "Loading"
                   && scene.name != "Icon_Workshop";

        if (scene.name == "MainMenu" || scene.name == "Loading")
            Time.timeScale = 1f;

        if (isInitialized && webSocketClient != null && webSocketClient.IsReadyToSend)
            SetStatus("online");

        ApplyStoredFpsSettings();

        // ========== НОВАЯ ЛОГИКА МУЗЫКИ ==========
        if (scene.name == "MainMenu")
        {
            // Back in the menu: restores the transports and listener, stops the preloader monitor,
            // fades out the loading music and restarts phase 1.
            EnsureSessionServicesReady();
            EnsureMenuAudioListener();
            // Возвращаемся в меню - запускаем новую систему фаз
            isPreloaderPlaying = false;
            SafeStopCoroutine(ref preloaderMonitorCoroutine);
            
            AudioSource loadSrc = GetAudioSource(LOADING_MUSIC_SOURCE);
            if (loadSrc != null && loadSrc.isPlaying)
            {
                StartCoroutine(FadeOutAudioSource(loadSrc));
            }
            
            currentMenuPhase = 1;
            StartMenuPhaseSystem();
        }
        else if (scene.name == "Loading")
        {
            // Loading scene: fades out the menu sources and starts the preloader loop with a
            // fade-in only when it is not already playing that clip. No overlay monitor is started
            // on this path.
            EnsureSessionServicesReady();
            // Loading сцена - останавливаем меню и запускаем preloader музыку
            SafeStopCoroutine(ref menuPhaseMonitorCoroutine);
            
            AudioSource mSrc = GetAudioSource(MAIN_MUSIC_SOURCE);
            AudioSource bSrc = menuMusicOverlaySources[0];
            AudioSource fSrc = menuMusicOverlaySources[1];

            if (mSrc != null && mSrc.isPlaying)
                StartCoroutine(FadeOutAudioSource(mSrc));
            if (bSrc != null && bSrc.isPlaying)
                StartCoroutine(FadeOutAudioSource(bSrc));
            if (fSrc != null && fSrc.isPlaying)
                StartCoroutine(FadeOutAudioSource(fSrc));

            // Запускаем preloader только если клип назначен в инспекторе
            if (preloaderLoopClip != null)
            {
                AudioSource loadSrc = GetAudioSource(LOADING_MUSIC_SOURCE);
                if (loadSrc != null && (!loadSrc.isPlaying || loadSrc.clip != preloaderLoopClip))
                {
                    loadSrc.clip = preloaderLoopClip;
                    loadSrc.loop = true;
                    SetMusicSourceVolume(loadSrc, 0f);
                    loadSrc.Play();
                    StartCoroutine(FadeInSource(loadSrc, 1f));
                    isPreloaderPlaying = true;
                }
            }
        }
        else
        {
            // Gameplay scene: stops both monitors and fades out every music source.
            isPreloaderPlaying = false;
            SafeStopCoroutine(ref preloaderMonitorCoroutine);
            SafeStopCoroutine(ref menuPhaseMonitorCoroutine);
            
            AudioSource mSrc = GetAudioSource(MAIN_MUSIC_SOURCE);
            AudioSource bSrc = menuMusicOverlaySources[0];
            AudioSource fSrc = menuMusicOverlaySources[1];

            if (mSrc != null && mSrc.isPlaying)
                StartCoroutine(FadeOutAudioSource(mSrc));
            if (bSrc != null && bSrc.isPlaying)
                StartCoroutine(FadeOutAudioSource(bSrc));
            if (fSrc != null && fSrc.isPlaying)
                StartCoroutine(FadeOutAudioSource(fSrc));
                
            AudioSource loadSrcFallback = GetAudioSource(LOADING_MUSIC_SOURCE);
            if (loadSrcFallback != null && loadSrcFallback.isPlaying)
                StartCoroutine(FadeOutAudioSource(loadSrcFallback));
        }
    }


    /// <summary>
    /// Fades over unscaled time. For music sources the actual volume is turned back into base, for
    /// example 0.35 at music 0.5 gives 0.7, then the source stops at volume 0.
    /// </summary>
    private IEnumerator FadeOutAudioSource(AudioSource source, float duration = 1f)
    {
        if (source == null || !source.isPlaying) yield break;

        float startVolume = source.volume;
        float startBaseVolume = IsMusicSource(source) && musicVolume > 0f ? startVolume / musicVolume : startVolume;
        float time = 0f;

        while (time < duration)
        {
            time += Time.unscaledDeltaTime;

            if (IsMusicSource(source))
                SetMusicSourceVolume(source, Mathf.Lerp(startBaseVolume, 0f, time / duration));
            else
                source.volume = Mathf.Lerp(startVolume, 0f, time / duration);
            yield return null;
        }

        source.Stop();
        if (IsMusicSource(source))
            SetMusicSourceVolume(source, 0f);
        else
            source.volume = 0f;
    }



    /// <summary>
    /// Воспроизведение музыки загрузочного экрана (один трек)
    /// </summary>
    public void PlayLoadingMusic(AudioClip loadingClip)
    {
        // Recreates the loading slot if needed. The same clip already playing is left alone;
        // otherwise it restarts at base 1.
        if (GetAudioSource(LOADING_MUSIC_SOURCE) == null)
        {
            var loadSource = new GameObject("LoadingMusicSource");
            loadSource.transform.SetParent(this.transform);
            audioSources[LOADING_MUSIC_SOURCE] = loadSource.AddComponent<AudioSource>();
            audioSources[LOADING_MUSIC_SOURCE].playOnAwake = false;
            audioSources[LOADING_MUSIC_SOURCE].loop = true;
        }

        if (GetAudioSource(LOADING_MUSIC_SOURCE).mute) GetAudioSource(LOADING_MUSIC_SOURCE).mute = false;

        // Защита от дублирования — если уже играет именно этот клип, не перезапускаем
        if (GetAudioSource(LOADING_MUSIC_SOURCE).clip == loadingClip && GetAudioSource(LOADING_MUSIC_SOURCE).isPlaying)
            return;

        GetAudioSource(LOADING_MUSIC_SOURCE).clip = loadingClip;
        SetMusicSourceVolume(GetAudioSource(LOADING_MUSIC_SOURCE), 1f);
        GetAudioSource(LOADING_MUSIC_SOURCE).Play();
    }


}
}
