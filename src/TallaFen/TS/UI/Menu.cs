/*
 * Holds, for the main menu component, a static one-shot hand-off of preloaded clan membership JSON
 * and private chat card JSON, plus the inspector references, derived properties and state fields
 * that the menu's methods share. A producer calls a Stage method, which checks that the JSON
 * parses before storing the raw string together with its user id. The Menu later calls the
 * matching TryTake method with the current user id, which returns the string only on an id match
 * and always empties the slot, so each staged payload is used at most once. Most UI properties
 * forward to the play panel or server creation bindings and yield null when those bindings are
 * unassigned.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
using TallaFen.TS.Controls;
using TallaFen.TS.UI;
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Clan;
using TallaFen.TS.Profile;
using TallaFen.TS.Items;


namespace TallaFen.TS.UI
{
    // ==========================================
    // Menu (главное меню / лобби)
    // ==========================================
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Static, so staged data is shared by every Menu instance and outlives any single
        /// instance. Each id/JSON pair forms one slot, and an id of 0 with null JSON means the slot
        /// is empty.
        /// </summary>
        private static int preloadedClanUserId;
        private static string preloadedClanMembershipJson;
        private static int preloadedPrivateChatUserId;
        private static string preloadedPrivateChatJson;

        /// <summary>
        /// Rejects non-positive ids and blank JSON, then parses the string only to check that it is
        /// valid. The parsed object is thrown away and the raw string is stored. A second
        /// successful call overwrites the first. Any failure returns false and leaves an earlier
        /// staged payload in place. Example: Stage(42, json) returns true, and a later TryTake(42)
        /// hands back that same json.
        /// </summary>
        public static bool StagePreloadedClanMembership(int userId, string json)
        {
            if (userId <= 0 || string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                // Parsed as ClanMembershipResponse purely for validation. Malformed JSON makes
                // JsonUtility throw, which lands in the catch below instead of reaching the
                // caller.
                var parsed = JsonUtility.FromJson<ClanMembershipResponse>(json);
                if (parsed == null) return false;
                preloadedClanUserId = userId;
                preloadedClanMembershipJson = json;
                return true;
            }
            catch (System.Exception e)
            {
                // Only the exception message is logged. The rejected JSON is not logged and is not
                // stored.
                Debug.LogWarning("[Menu] Invalid preloaded clan data: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Consumes the staged clan JSON. The slot is cleared on both a match and a mismatch, so a
        /// lookup with the wrong id also discards the data. Example: after Stage(42, json),
        /// TryTake(7) returns false, and a following TryTake(42) also returns false because the
        /// slot is already empty.
        /// </summary>
        private static bool TryTakePreloadedClanMembership(int userId, out string json)
        {
            json = null;
            // With nothing staged the stored id is 0, so any real user id fails this check and
            // only resets fields that are already empty.
            if (preloadedClanUserId != userId)
            {
                preloadedClanUserId = 0;
                preloadedClanMembershipJson = null;
                return false;
            }

            json = preloadedClanMembershipJson;
            preloadedClanUserId = 0;
            preloadedClanMembershipJson = null;
            // The staged string was checked to be non-blank when stored, so this is true on every
            // id match that follows a successful Stage. A call with userId 0 on an empty slot
            // matches the id but returns false here because json is null.
            return !string.IsNullOrEmpty(json);
        }

        /// <summary>
        /// Same contract as the clan staging, with the payload parsed as PlayerCardList. The JSON
        /// is also rejected unless the parsed result has a non-null playerCards list.
        /// </summary>
        public static bool StagePreloadedPrivateChatCards(int userId, string json)
        {
            if (userId <= 0 || string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                var parsed = JsonUtility.FromJson<PlayerCardList>(json);
                // A document that parses but yields no card list is refused, so the consumer can
                // count on a list existing in any JSON it takes.
                if (parsed == null || parsed.playerCards == null) return false;
                preloadedPrivateChatUserId = userId;
                preloadedPrivateChatJson = json;
                return true;
            }
            catch (System.Exception e)
            {
                // The warning carries only the exception message, and any earlier staged private
                // chat payload stays untouched.
                Debug.LogWarning("[Menu] Invalid preloaded private chat data: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// One-shot take of the private chat cards, mirroring the clan version: a mismatched id
        /// wipes the slot and returns false, and a match returns the string and empties the slot.
        /// </summary>
        private static bool TryTakePreloadedPrivateChatCards(int userId, out string json)
        {
            json = null;
            if (preloadedPrivateChatUserId != userId)
            {
                preloadedPrivateChatUserId = 0;
                preloadedPrivateChatJson = null;
                return false;
            }

            json = preloadedPrivateChatJson;
            preloadedPrivateChatUserId = 0;
            preloadedPrivateChatJson = null;
            return !string.IsNullOrEmpty(json);
        }
        /// <summary>
        /// Static handle to a Menu, readable from anywhere but assignable only from inside Menu.
        /// </summary>
        public static Menu Instance { get; private set; }

        public GameObject clanController;
        public ClanController clanPanelController;
        /// <summary>
        /// Root object of the play panel. Every play and server-list property below reads through
        /// this controller and its PanelBindings.
        /// </summary>
        [SerializeField] private PlayController playPanelController;
        public GameObject playerPanel;
        public ProfileController profileController;
        public GameObject inventoryPanel;
        /// <summary>
        /// Serialized only, and not read by any member shown here.
        /// </summary>
        [SerializeField] private MenuSidebarBindings sidebarBindings;
        [SerializeField] private GameObject socialLinksRoot;
        /// <summary>
        /// Keeps inspector assignments saved under the old field name "InventoryController" working
        /// after the rename. Removing the attribute would drop that reference in scenes and prefabs
        /// saved before the rename.
        /// </summary>
        [FormerlySerializedAs("InventoryController")]
        public GameObject inventoryRoot;
        public InventoryController inventoryPanelController;
        [SerializeField] private FriendsController friendsPanelController;
        public GameObject messagesPanel; // Панель чатов
        /// <summary>
        /// Null when the play controller is unassigned. Unity's overloaded != null also treats a
        /// destroyed controller as missing, so callers get null instead of a dead object.
        /// </summary>
        public GameObject mainPanel => (playPanelController != null)
            ? playPanelController.PanelRoot
            : null;
        /// <summary>
        /// Returns the friends panel root, or null when no friends controller is assigned. Callers
        /// must null-check before using it.
        /// </summary>
        public GameObject friendsController => (friendsPanelController != null)
            ? friendsPanelController.PanelRoot
            : null;
        /// <summary>
        /// Serves as a log-once flag for a binding warning, so a repeated check does not flood the
        /// console.
        /// </summary>
        private bool gameModesCanvasBindingWarningLogged;
        /// <summary>
        /// This and each following play-panel property needs both the controller and its
        /// PanelBindings. If either is missing it returns null instead of throwing, so callers must
        /// check the result before wiring listeners or setting text.
        /// </summary>
        public UnityEngine.UI.Button playButton => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.PlayButton
            : null;
        public UnityEngine.UI.Text playButtonText => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.PlayButtonText
            : null;
        public GameObject gameModesCanvas => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.GameModesCanvas
            : null;
        public UnityEngine.UI.Button gameModesCloseButton => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.GameModesCloseButton
            : null;
        public UnityEngine.UI.Button createServerButton => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.CreateServerButton
            : null;
        public UnityEngine.UI.Button startMatchmakingButton => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.StartMatchmakingButton
            : null;
        public UnityEngine.UI.Button browseServersButton => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.BrowseServersButton
            : null;
        // #############################
        // main panel : server list part
        public GameObject serversPanelList => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.ServersPanelList
            : null;
        /// <summary>
        /// Parent transform for the server list rows. It is null under the same conditions as the
        /// other play-panel bindings.
        /// </summary>
        public UnityEngine.Transform serversListContent => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.ServersListContent
            : null;
        /// <summary>
        /// Row prefab for the server list, taken from the same bindings. It is null when the
        /// controller or its bindings are unassigned.
        /// </summary>
        public GameObject serverListItemPrefab => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.ServerListItemPrefab
            : null;
        public UnityEngine.UI.Button serversListCloseButton => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.ServersListCloseButton
            : null;
        public UnityEngine.UI.Text serversCountText => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.ServersCountText
            : null;
        public UnityEngine.UI.Button joinRandomServerButton => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.JoinRandomServerButton
            : null;
        public UnityEngine.UI.Button createServerFromListButton => (playPanelController != null && playPanelController.PanelBindings != null)
            ? playPanelController.PanelBindings.CreateServerFromListButton
            : null;
        // #############################

        // #############################
        // server panel : create server
        public GameObject serverPanelCreateController => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.PanelRoot
            : null;
        /// <summary>
        /// Each server-creation property reads only serverCreationPanelBindings and yields null
        /// when that field is unassigned, without checking the play controller.
        /// </summary>
        public UnityEngine.UI.Button serverCreateCloseButton => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.ServerCreateCloseButton
            : null;
        public UnityEngine.UI.Button mapModeTabButton => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MapModeTabButton
            : null;
        public UnityEngine.UI.Button mainSettingsTabButton => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MainSettingsTabButton
            : null;
        public UnityEngine.UI.Button privateSettingsTabButton => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.PrivateSettingsTabButton
            : null;
        public UnityEngine.UI.Image mapModeTabImage => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MapModeTabImage
            : null;
        public UnityEngine.UI.Image mainSettingsTabImage => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MainSettingsTabImage
            : null;
        public UnityEngine.UI.Image privateSettingsTabImage => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.PrivateSettingsTabImage
            : null;
        public UnityEngine.UI.Text mapModeTabText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MapModeTabText
            : null;
        public UnityEngine.UI.Text mainSettingsTabText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MainSettingsTabText
            : null;
        public UnityEngine.UI.Text privateSettingsTabText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.PrivateSettingsTabText
            : null;
        public GameObject mapControllerRoom => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MapControllerRoom
            : null;
        public UnityEngine.Transform mapsListContent => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MapsListContent
            : null;
        public UnityEngine.UI.Text selectedMapNameText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.SelectedMapNameText
            : null;
        public UnityEngine.UI.Text selectedGameModeText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.SelectedGameModeText
            : null;
        public UnityEngine.UI.Image currentMapDisplayImage => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.CurrentMapDisplayImage
            : null;
        public UnityEngine.UI.Button nextButtonMapControl => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.NextButtonMapControl
            : null;
        /// <summary>
        /// Unlike its neighbours, this falls back to a fixed path string instead of null, so a
        /// lookup by path still receives a non-null argument when the bindings are missing.
        /// </summary>
        public string mapCardPrefabPath => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MapCardPrefabPath
            : "UI/btn_select_map1";
        public GameObject settingsControllerRoom => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.SettingsControllerRoom
            : null;
        public UnityEngine.UI.InputField serverNameInputField => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.ServerNameInputField
            : null;
        public UnityEngine.UI.Text serverNameDisplayText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.ServerNameDisplayText
            : null;
        public UnityEngine.UI.Text mapNameDisplayText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MapNameDisplayText
            : null;
        public UnityEngine.UI.Text maxPlayersDisplayText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MaxPlayersDisplayText
            : null;
        public UnityEngine.UI.Text matchTimeDisplayText => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.MatchTimeDisplayText
            : null;
        /// <summary>
        /// Returns the bots toggle, or null without bindings. Code that reads isOn must check for
        /// null first.
        /// </summary>
        public UnityEngine.UI.Toggle addBotsToggle => (serverCreationPanelBindings != null)
            ? serverCreationPanelBindings.AddBotsToggle
            : null;

        /// <summary>
        /// Source for every server-creation property above. Leaving it unassigned makes all of them
        /// return null, except the map card path.
        /// </summary>
        [SerializeField] private ServerCreationPanelBindings serverCreationPanelBindings;

        /// <summary>
        /// Serialized reference to the profile background controller, assigned in the inspector.
        /// </summary>
        [SerializeField] private ProfileBackgroundCustomizationController profileBackgroundCustomizationController;

        [Tooltip("CanvasGroup на корне меню — скрытие в матче без SetActive (DDOL)")]
        public CanvasGroup menuVisibilityGroup;
        private Transform _menuUiRootTransform;
        private bool _menuHiddenForGameplay;
        private bool _menuUiTemporarilyHidden;
        /// <summary>
        /// These flags and the BeforePause values after them are stored as pairs: a Captured flag
        /// tells whether the matching saved value has been recorded yet.
        /// </summary>
        private bool _pauseOverlayFromGameplay;
        private bool _pauseOnlyMenuVisibilityCaptured;
        private bool _socialLinksActiveBeforePause;
        private bool _logoutButtonActiveBeforePause;
        private bool _profileBackgroundButtonVisibleBeforePause;
        private bool _pauseLanguageVisibilityCaptured;
        private bool _pauseLanguageWasVisibleBeforePause;

        /// <summary>
        /// Tracks the running fade coroutine together with the panel it is fading, so both can be
        /// looked up as a pair.
        /// </summary>
        private Coroutine pauseOverlayPanelFadeCoroutine;
        private GameObject pauseOverlayFadingPanel;
        private GameObject _menuUiRootObject;
        /// <summary>
        /// Flag that pairs with the cached canvas and raycaster arrays below.
        /// </summary>
        private bool _menuUiComponentsCached;
        /// <summary>
        /// These arrays are declared side by side by canvas. If code indexes them together, their
        /// lengths have to match.
        /// </summary>
        private Canvas[] _menuCanvases;
        private GraphicRaycaster[] _menuRaycasters;
        private int[] _menuCanvasSortOrders;
        private bool[] _menuCanvasEnabledState;
        private Canvas[] _pauseOverlayCanvases;
        private int[] _pauseOverlayCanvasSortOrders;
        /// <summary>
        /// These store the server-name, bot-count and add-bots values as first captured, held apart
        /// from the live input fields.
        /// </summary>
        private string _initialServerNameInput;
        private string _initialBotCountInput;
        private bool _initialAddBotsToggle;

        public GameObject rewardsPanel;
        public Transform rewardsItemsContent;
        public GameObject rewardItemPrefab;
        public Button rewardsCloseButton;
        public UnityEngine.Sprite rubleIcon;
        public UnityEngine.Sprite goldIcon;
        public InputField promoCodeInput;
        public Button promoCodeActivateButton;
        /// <summary>
        /// Fixed 12-second timeout constant for promo activation.
        /// </summary>
        private const float promoWsTimeoutSeconds = 12f;
        /// <summary>
        /// Flag for an in-flight promo activation, which code can check before starting another.
        /// </summary>
        private bool promoActivationInProgress;

        public GameObject matchmakingSearchingIndicator;
        public Button messagesButton;
        
        [Tooltip("Обычная кнопка сообщений (без бейджа). Если пусто — ищем рядом с messagesButton.")]
        public GameObject messagesButtonPlain;
        [Tooltip("Кнопка с бейджем непрочитанных. Если пусто — ищем по имени *Notification*.")]
        public GameObject messagesButtonWithNotification;
        public Text messagesNotificationCountText;
        public Text lsChatTabUnreadText;
        public Text clanChatTabUnreadText;
        public Text globalChatTabUnreadText;
        public Text newSkinsNotificationText;
        public Text pingText;
        public Text ConnectionStatusText;
        /// <summary>
        /// Cache of the last connection label and colour, which code can compare against before
        /// rewriting the status text.
        /// </summary>
        private string _lastConnectionStatusLabel;
        private UnityEngine.Color _lastConnectionStatusColor;

        public GameObject clanTabController;
        public GameObject clanFindClanTabController;
        public InputField searchFieldFindClan;
        public Button searchClanButton;
        public GameObject clanItemPrefab; // Префаб для элемента клана
        public Transform clanListContentTarget; // Контейнер куда добавляем элементы
        public Button clanTabButton;
        public Button informationTabButton;
        public Button findClanTabButton;
        public Button requestsTabButton;
        public Image clanTabImage;
        public Image informationTabImage;
        public Image findClanTabImage;
        public Image requestsTabImage;
        public Text clanTabText;
        public Text informationTabText;
        public Text findClanTabText;
        public Text requestsTabText;

        /// <summary>
        /// Set up for one-time initialization. It starts false and is not reset by any member shown
        /// here.
        /// </summary>
        private bool hasInitialized = false;
        /// <summary>
        /// Records that an account data preload has started and for which user id, so a later
        /// request can be compared with the user the preload belongs to.
        /// </summary>
        private bool accountDataPreloadStarted;
        private int accountDataPreloadUserId;
        /// <summary>
        /// UdpGameTransport fields assigned in the inspector. The two are kept as separate
        /// references.
        /// </summary>
        public UdpGameTransport testServer;
        public UdpGameTransport gameServer;
        // Таймер игрового времени
        private float totalGameTimeSeconds = 0f;
        private float gameSessionStartTime = 0f;
        private float timeSinceLastTimeSend = 0f;
        private float previousGameTimeSavedSeconds = 0f;
        /// <summary>
        /// Time stamp before which the game-time display is left as it is.
        /// </summary>
        private float nextGameTimeUiUpdateAt;
        
        // Сохранение clanId
        private string currentClanId;
        public GameObject clanRequestsTabController;
        /// <summary>
        /// Stores tab positions, so a stored copy is available alongside the live tab positions.
        /// </summary>
        private Vector3[] originalTabPositions; // Сохранённые позиции вкладок
        /// <summary>
        /// Flag for a locked casual matchmaking map pick.
        /// </summary>
        private bool casualMmMapPickLocked;
        /// <summary>
        /// Home-position capture flags for the player and inventory panels. Each starts false until
        /// its position is captured.
        /// </summary>
        private bool playerPanelHomeCaptured;
        private bool inventoryPanelHomeCaptured;
        
        // Анимации вкладок в Clan
        private int currentTabIndex = 0; // 0 = clanTabController (основной), 1 = clanRequestsTabController
        
        public GameObject membersTabController;
        
        public GameObject clanInformationTabController;
        
        public GameObject emptyViewPrefab; // Префаб для EmptyView
        public GameObject EmptyViewClanMember; // Префаб для пустой иконки с текстом
        /// <summary>
        /// Cached map card prefab, so the prefab can be loaded once and reused across cards.
        /// </summary>
        private GameObject cachedMapCardPrefab; // Кешированный префаб карты
        /// <summary>
        /// Flag for the bots toggle default, so the default can be applied only once.
        /// </summary>
        private bool botsToggleDefaultApplied;

        // #############################
        // matchmaking part
        public GameObject matchConfirmationPanel;
        public GameObject confirmController;
        public GameObject playersController;
        public Transform playersStatusContainer;
        public GameObject confirmImagePrefab;
        public Button acceptMatchButton;
        public Text matchInfoText;
        public Text matchRegionInfoText;
        public Text matchPingInfoText;
        public Text matchCountdownText;
        public Text passTimeText;
        public AudioClip matchConfirmationSoundClip;
        public GameObject playOptionsButton;
        public Text playOptionsGameModeText;
        public Text playOptionsMapNameText;
        public GameObject playButtonController;
        public GameObject reconnectButtonController;
        public Button disconnectMatchButton;
        public Button reconnectMatchButton;
        /// <summary>
        /// searchStartTime pairs with isSearching to support measuring how long the current search
        /// has run.
        /// </summary>
        private bool isSearching = false;
        private float searchStartTime;
        /// <summary>
        /// Coroutine handles stored so they can be stopped. A null handle means that routine is not
        /// running.
        /// </summary>
        private Coroutine searchCoroutine;
        private Coroutine matchConfirmationCoroutine;
        private Coroutine matchStartingBlinkCoroutine;
        private bool isMatchStartingVisualActive;
        public Animator playButtonAnimator; // Аниматор для кнопки Play (нужно назначить в Инспекторе)
        /// <summary>
        /// Accepted-match flag, read together with pendingMatchJoinData below.
        /// </summary>
        private bool hasAcceptedMatch = false;
        /// <summary>
        /// Null when no match join data is pending. JObject comes from Newtonsoft.Json.Linq, so the
        /// payload stays untyped JSON.
        /// </summary>
        private JObject pendingMatchJoinData = null;
        private Coroutine pendingPhotonMatchJoinCoroutine;
        /// <summary>
        /// Untyped pending casual match start payload, held together with a flag for whether its
        /// confirmation UI has finished.
        /// </summary>
        private JObject pendingCasualMatchStartData;
        private bool casualMatchConfirmUiDone;
        /// <summary>
        /// Fixed 6-second window constant for casual match confirmation.
        /// </summary>
        private const int CasualMatchConfirmSeconds = 6;

        // #############################
        // lobby code

        // server creation part
        private int currentServerCreateTabIndex = 0; // 0 = maps, 1 = main_settings, 2 = private_settings
        /// <summary>
        /// Handles for the server-list animation and refresh coroutines, stored so each can be
        /// stopped. A null handle means it is idle.
        /// </summary>
        private Coroutine serversListAnimationCoroutine;
        private Coroutine serversRefreshCoroutine;
        private bool isServersListAnimating = false;
        private int privateChatHighlightedUserId;
        private bool _friendsRealtimeSubscribed;
        /// <summary>
        /// Local counter for incoming friend requests.
        /// </summary>
        private int _localIncomingRequestsCount;
        // profile buttons
        private int sellerOffersMinPrice; // Минимальная цена продавца

        /// <summary>
        /// Private message paging uses 10 entries per page. The offset advances through the
        /// history, and the loading flag can block overlapping fetches.
        /// </summary>
        private const int ListPageSize = 10;
        private int privateMessagesFetchOffset;
        private bool privateMessagesFetchLoading;
        private float _chatScrollLoadCooldownUntil;
        /// <summary>
        /// Cooldown of 0.35 seconds paired with the time stamp field above. It can space out
        /// scroll-triggered history loads.
        /// </summary>
        private const float ChatScrollLoadCooldownSec = 0.35f;
        private bool privateChatPreserveScroll;

        /// <summary>
        /// Paging state for the clan list: how many entries are shown, plus loaded and loading
        /// flags. Clan pages also use 10 entries per page.
        /// </summary>
        private int _clanListDisplayed;
        private bool _clansLoaded;
        private bool _clansLoading;
        /// <summary>
        /// Handle for a debounced clan search, so a new keystroke can cancel the pending search.
        /// </summary>
        private Coroutine _clanSearchDebounceCoroutine;
        private const int ClanListPageSize = 10;

        public GameObject settingsController;
        public GameObject gameSettingsPanel;
        public GameObject videoSettingsPanel;
        public GameObject controlsSettingsPanel;
        public GameObject audioSettingsPanel;
        
        public Button gameSettingsTabButton;
        public Button videoSettingsTabButton;
        public Button controlsSettingsTabButton;
        public Button audioSettingsTabButton;
        
        public Text gameSettingsTabText;
        public Text videoSettingsTabText;
        public Text controlsSettingsTabText;
        public Text audioSettingsTabText;
        
        public Image gameSettingsTabImage;
        public Image videoSettingsTabImage;
        public Image controlsSettingsTabImage;
        public Image audioSettingsTabImage;

        public Slider masterVolumeSlider;
        public Text masterVolumeText;
        public Slider musicVolumeSlider;
        public Text musicVolumeText;
        
        /// <summary>
        /// Value 0 is the game tab, as the index mapping in the comment shows.
        /// </summary>
        private int currentSettingsTabIndex = 0; // 0 = game, 1 = video, 2 = controls, 3 = audio

        public FriendPopupMenu friendPopupMenuPrefab; // Твой Popup Menu с кнопками
        public Canvas friendPopupCanvas;              // Отдельный Canvas для Popup Menu
        public Image friendPopupBlocker;            // Прозрачная панель для блокировки основного UI
        public GameObject friendCardPrefab;           // Префаб карточки друга
        public Button logoutButton;

        public Button profileSelectAvatarButton;

        // profile part
        public Image profileMediaBadgeImage;
        public Button profileMediaBadgeButton;
        public ProfileManager profileManager;

        // friends buttons
        // Friends Requests Tab
        public Button newRequestsTabButton;
        public Button outgoingRequestsTabButton;
        public Button ignoredRequestsTabButton;

        public Text newRequestsTabText;
        public Text outgoingRequestsTabText;
        public Text ignoredRequestsTabText;

        public Text newRequestsCountText;
        public Text newRequestsCountText2;

        public Image newRequestsTabImage;
        public Image outgoingRequestsTabImage;
        public Image ignoredRequestsTabImage;

        public Transform requestsListContent; // контейнер с карточками заявки
        // ======================
        private int currentRequestsTabIndex = 0; // 0=New,1=Outgoing,2=Ignored
        
        // Friends Tab
        private int currentFriendsTabIndex = 0; // 0 = LS, 1 = Chat Clan, 2 = All Chat

        // ==========================================
        // СИСТЕМА ЛОББИ (Создание и управление)
        // ==========================================
        public Button createLobbyButton;
        public GameObject lobbyTypeSelectDialog; // Диалоговое окно выбора типа лобби

        public Button publicLobbyTypeButton;
        public Button friendsLobbyTypeButton;
        public Button privateLobbyTypeButton;
        public Button closeLobbyTypeDialogButton;
        
        public GameObject lobbyController; // Основная панель лобби
        public Button leaveLobbyButton;
        public Button lobbyTypeButton;
        public Text lobbyTypeText;
        public Transform lobbyMembersContent;
        public GameObject lobbyMemberPrefab; // Префаб игрока в лобби

        public Button playButton_Lobby;
        public Button playOptionsButton_Lobby;
        public Text playOptionsMapText;

        public GameObject lobbyPanelSelectMap; // Панель выбора карт (внутри lobbyController)
        public Button lobbyMapCloseButton;
        public Button lobbyMapConfirmButton;
        public Transform lobbyMapsListContent; // Content для списка карт
        public Text lobbySelectedMapText; // Текст выбранной карты
        public Text lobbySelectedModeText; // Текст выбранного режима
        // #############################
        private Image currentSelectedLobbyMapToggle; // Текущая выбранная карта toogle
        
        public InputField lobbyChatInputField;
        public Button lobbyChatSendButton;
        public Transform lobbyChatMessagesContent;
        public GameObject lobbyChatMessagePrefab;      // prefab с компонентом UI_Chat
        public ScrollRect lobbyChatScrollRect;

        private bool _lobbyChatSending;
        private bool _socialWsHandlerBound;
        private bool _gameWsHandlerBound;

        private const int MAX_CHAT_MESSAGES = 50; // Максимум сообщений в чате

        // ==========================================
        // ПАНЕЛЬ ПРИГЛАШЕНИЙ В ЛОББИ (LobbyInviteDialog)
        // ==========================================
        public GameObject lobbyInviteDialog;
        public Button lobbyInviteCloseButton;
        public Image lobbyInvitePlayerAvatarStatus;
        public RawImage lobbyInvitePlayerAvatar;
        public Text lobbyInvitePlayerNameText;
        public Button lobbyInviteApplyButton;
        public Button lobbyInviteRejectButton;
        /// <summary>
        /// Zero when no lobby invite is pending. Otherwise it holds the id of the user who sent the
        /// invite.
        /// </summary>
        private int currentInviteFromUserId;
        
        /// <summary>
        /// Public and mutable, so any component can read or overwrite the lobby leader id. It is
        /// stored next to the local isLobbyLeader flag.
        /// </summary>
        public int currentLobbyLeaderId;
        private bool isLobbyLeader;
        /// <summary>
        /// Flag that marks whether a match transition has started.
        /// </summary>
        private bool isMatchTransitionStarted = false;

        public GameObject settingTabController;
        public Button membersTabButton;
        public Button settingTabButton;
        public Image membersTabImage;
        public Image settingTabImage;
        public Text membersTabText;
        public Text settingTabText;
        private int currentInfoTabIndex = 0; // 0=members,1=setting
        private GameObject pendingTransitionTarget;
        private MobileUIButtonEditor mobileUIEditor;
        /// <summary>
        /// Animation flag paired with the coroutine handle below it.
        /// </summary>
        private bool isAnimating = false;
        private Coroutine currentAnimationCoroutine;
        private bool warningShown = false;

        public RectMask2D panelsMaskRect2D;
        
        public Button lsItemTabButton;
        public Button clanChatItemTabButton;
        public Button allChatTabButton;
        public Button writeFriendBtn;

        public Image lsItemTabImage;
        public Image clanChatItemTabImage;
        public Image allChatTabImage;

        public Text lsItemTabText;
        public Text clanChatItemTabText;
        public Text allChatTabText;

        public GameObject writeFriendPanel;
        public InputField writeFriendInputField;
        public Button writeFriendSearchButton;
        public Button writeFriendCloseButton;
        public Transform writeFriendResultsContainer;
        public GameObject writeFriendEmptyState;

        public GameObject writeFriendCardPrefabOverride;

        public GameObject chatsViewPanel;
        public Transform chatCardsContainer;
        public Transform chatMessageContainer;
        public GameObject chatMessagePrefab;
        public InputField chatInputField;
        public Button chatSendButton;
        public RawImage chatHeaderAvatarRawImage;
        public Text chatHeaderNameText;
        public RawImage chatHeaderStatusRawImage;
        public Text chatHeaderStatusText;
        public GameObject chatHeaderStatusObj;
        public Text globalChatCanSendText;
        public NotificationView notificationView;
        public Toggle enableNotificationsToggle;
        /// <summary>
        /// Single string constant for the notifications preference key, so every read and write
        /// uses the same key.
        /// </summary>
        private const string PrefKeyEnableNotifications = "EnableNotifications";

        public GameObject chatConversationPanel;
        public GameObject chatPlayerCardPrefab;
        public Button chatBackToListButton;

        /// <summary>
        /// Id of the user in the open private chat.
        /// </summary>
        private int privateChatUserId;
        /// <summary>
        /// Stores the last local-avatar attempt (user id and url) and a retry time, so the same
        /// load can be compared and delayed.
        /// </summary>
        private int _localChatAvatarAttemptUserId;
        private string _localChatAvatarAttemptUrl;
        private float _localChatAvatarRetryAfter;
        private Coroutine backgroundMessagesPollingCoroutine;

        /// <summary>
        /// Guards a private chat card load in progress and records which user the cards were loaded
        /// for.
        /// </summary>
        private bool privateChatCardsLoadInProgress;
        private int privateChatCardsLoadedForUserId;
        private bool privateChatScrollToBottom;
        private Coroutine privateChatPollingCoroutine;

        private Coroutine chatHeaderStatusCoroutine;

        /// <summary>
        /// Paging state for clan chat and global chat: an offset, an all-loaded flag and a
        /// fetch-in-progress flag for each.
        /// </summary>
        private int clanChatOffset;
        private bool clanChatAllLoaded;
        private bool clanChatFetchLoading;
        private Coroutine clanChatRefreshCoroutine;
        private int globalChatOffset;
        private bool globalChatAllLoaded;
        private bool globalChatFetchLoading;
        /// <summary>
        /// Fixed size of 20 for the global chat pool.
        /// </summary>
        private const int GLOBAL_CHAT_POOL_SIZE = 20;
        private Coroutine globalChatRefreshCoroutine;
        private Coroutine _chatUnreadPollCoroutine;
        /// <summary>
        /// Flag for wiring the unread-count chat UI, so it can be wired only once.
        /// </summary>
        private bool _chatUnreadUiWired;
        private Coroutine globalChatCanSendCoroutine;

        private bool _devModMenuInputBlocked;

        // ==========================================

        private GameObject currentPanel; // Для отслеживания текущей активной панели карты
        
        // Текущие выбранные параметры для создания сервера
        private TallaFen.TS.Gameplay.MapSettings selectedMapForCreation;
        private TallaFen.TS.Gameplay.GameType selectedGameTypeForCreation;
        private UnityEngine.UI.Image currentSelectedMapToggle;
        /// <summary>
        /// Every assignment through the setter refreshes the clan chat tab button, even when the
        /// value is unchanged. Writing currentClanId directly skips that refresh.
        /// </summary>
        public string CurrentClanId
        {
            get => currentClanId;
            set
            {
                currentClanId = value;
                RefreshClanChatTabButtonState();
            }
        }
        /// <summary>
        /// Read-only view of the current user's clan role.
        /// </summary>
        public string CurrentUserClanRole => currentUserClanRole;

        /// <summary>Тип текущего клана для UI (public / friends / private).</summary>
        public string CurrentClanType => currentClanType;

        /// <summary>
        /// False while gameSessionStartTime is still 0, its default, and true once it holds any
        /// positive value.
        /// </summary>
        public bool HasLoadedGameTime => gameSessionStartTime > 0f;

        /// <summary>
        /// Converts the running total from seconds to hours. For example, 5400 seconds gives 5400 /
        /// 3600 = 1.5 hours, and the result is 0 before any time has accumulated.
        /// </summary>
        public float CurrentGameTimeHours => totalGameTimeSeconds / 3600f;
    }
}
