/*
 * Runs the loading scene from startup to the main menu. On the first run in a process it performs
 * a staged version check, then either validates a stored session or reveals the sign-in panels;
 * later visits skip the version check. Stored-session, auth-wizard, VK and registration logins all
 * end in the ban check. The ban check warms the MainMenu scene asynchronously with activation held
 * back, preloads per-user data in parallel coroutines, and then releases activation. Static fields
 * carry the flow guard, the version flag, the preload operation and per-user preload attempts
 * across scene reloads, and ResetForNewLoadingScene clears most of them.
 */
using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Because the flow guard and the preload state are static, a second instance started in the
    /// same process leaves Start at once. This lasts until ResetForNewLoadingScene clears the
    /// guard.
    /// </summary>
    public class LoadingScript : MonoBehaviour
    {
        /// <summary>
        /// Set on the first Start and checked before any other work. A reloaded loading scene
        /// therefore does not run the boot sequence twice unless ResetForNewLoadingScene clears the
        /// flag first.
        /// </summary>
        private static bool _loadingFlowStarted = false;
        /// <summary>
        /// Holds user ids whose data preload has already begun. PreloadUserAccountDataCoroutine
        /// uses HashSet.Add, which returns false for a repeat id, so each id is preloaded at most
        /// once until the set is cleared.
        /// </summary>
        private static readonly HashSet<int> UserAccountPreloadAttempts = new HashSet<int>();
        // Проверка версии один раз за сессию приложения.
        private static bool versionCheckedThisSession = false;

        /// <summary>
        /// Serializable so the Inspector list can hold entries. ApplyLogoPosition matches an entry
        /// only on the exact pair of background and overlay ids, and an overlayId of -1 means no
        /// overlay was shown.
        /// </summary>
        [Serializable]
        public class LogoPositionConfig
        {
            public int backgroundId;
            public int overlayId;
            public Vector2 position;
            /// <summary>
            /// Entries built through the constructor keep unit scale unless SaveCurrentLogoPosition
            /// copies the logo's current scale into them.
            /// </summary>
            public Vector2 scale = Vector2.one;

            public LogoPositionConfig(int bgId, int overId, Vector2 pos)
            {
                backgroundId = bgId;
                overlayId = overId;
                position = pos;
            }
        }

        [Tooltip("Два спрайта фона Loading. Один выбирается случайно при старте.")]
        public Sprite[] loadingBackgroundSprites = new Sprite[2];
        [Tooltip("Наложения для фонов по индексам: backgroundOverlaySprites[0] для backgroundSprites[0] и т.д.")]
        public Sprite[] backgroundOverlaySprites = new Sprite[3];
        [Tooltip("Готовые Image-наложения по индексам: backgroundOverlayImages[0] для backgroundSprites[0] и т.д.")]
        public Image[] backgroundOverlayImages = new Image[3];
        [Tooltip("Новый Image фона Loading. Если задан, имеет приоритет над старым backgroundImage.")]
        public Image loadingBackgroundImage;
        [Tooltip("Старый Image фона, используется как fallback.")]
        public Image backgroundImage;
        [Tooltip("Старый массив фонов, используется как fallback.")]
        public Sprite[] backgroundSprites;
        public Image overlayImage;
        [Tooltip("Логотип годовщины")]
        public RectTransform logoTransform;
        /// <summary>
        /// Searched by ApplyLogoPosition and rewritten by SaveCurrentLogoPosition, which replaces
        /// any entry with the same id pair.
        /// </summary>
        public List<LogoPositionConfig> logoPositions = new List<LogoPositionConfig>();

        /// <summary>
        /// Stays -1 until a legacy background is chosen. While it is -1, SaveCurrentLogoPosition
        /// refuses to store anything, and ApplyLogoPosition looks for an entry whose background id
        /// is -1.
        /// </summary>
        private int currentBackgroundId = -1;
        /// <summary>
        /// -1 whenever no overlay image or overlay sprite exists for the chosen background index.
        /// </summary>
        private int currentOverlayId = -1;

        /// <summary>
        /// Endpoint for CheckBanCoroutine. The request carries only the user id in a form field,
        /// without the session token.
        /// </summary>
        private string checkBanUrl = "https://game.example/TS/check_ban.php";

        public GameObject background_panel;
        public TMP_Text ver_txt;
        public TMP_Text info_txt;
        public TMP_Text add_info_txt;
        public TMP_Text prog_txt;
        public Slider prog_slider;
        public NoticeManager noticeManager;

        public Image loadingAnimImage1;
        public Image loadingAnimImage2;

        /// <summary>
        /// Multiplies Time.deltaTime inside the Lerp in SmoothProgressBar. At 60 fps each frame
        /// closes about 7 × 0.0167 ≈ 11.7% of the remaining gap.
        /// </summary>
        private float progressSmoothSpeed = 7f;

        public AuthWizardController authWizard;

        [Tooltip("SignInView — стартовый экран")]
        public GameObject signInViewPanel;
        [Tooltip("Панель Old (Google, VK). Привязать объект Old из сцены!")]
        public GameObject oldPanel;

        public UnityEngine.UI.Button googleSignInButton;
        public UnityEngine.UI.Button vkSignInButton;
        [Tooltip("SignInView → открывает Old")]
        public UnityEngine.UI.Button openMainContButton;
        [Tooltip("SignInView → Old; уже на Old → AuthWizard")]
        public UnityEngine.UI.Button openAuthWizardButton;
        [Tooltip("Крестик на wizard — закрывает AuthWizard, Old остаётся")]
        public UnityEngine.UI.Button closeMainContButton;
        [Tooltip("Назад на Old / закрыть Old → SignInView")]
        public UnityEngine.UI.Button closeOldPanelButton;

        /// <summary>
        /// Until this is true, ShowSignInView returns without showing anything and OpenOldPanel
        /// only records the request. This keeps a stored session that is about to be validated from
        /// exposing the login UI.
        /// </summary>
        private bool _authUiUnlocked;
        /// <summary>
        /// Remembers an OpenOldPanel request made before unlocking. UnlockAuthUi replays it once
        /// and then clears it.
        /// </summary>
        private bool _openOldPanelAfterUnlock;

        public GameObject noticePanel;
        public TMP_Text noticeHeaderText;
        public TMP_Text noticeMainText;
        public Transform noticeButtonsContainer;
        public UnityEngine.UI.Button noticeAcceptButton;
        public UnityEngine.UI.Button noticeCancelButton;
        public TMP_Text noticeAcceptButtonText;
        public TMP_Text noticeCancelButtonText;

        private PlayerStatusManager playerStatusManager;
        private bool PlayMenuMusicPending;

        [SerializeField]
        private string vkClientId = "YOUR_VK_CLIENT_ID";
        [SerializeField]
        private string vkScope = "vkid.personal_info";
        /// <summary>
        /// The last VK deep link that was accepted. The same URL can arrive twice, from
        /// Application.absoluteURL at start and from the deepLinkActivated event, and this keeps it
        /// from starting two login coroutines.
        /// </summary>
        private string _lastVkDeepLinkHandled = "";
        /// <summary>
        /// The last registration login token that was handled. A repeated token is ignored so that
        /// only one auto-login request goes out.
        /// </summary>
        private string _lastRegisterLtHandled = "";

        private const string VkAuthEndpoint = "https://id.vk.ru/authorize";
        /// <summary>
        /// Sent both in the authorize URL and in the server exchange form. The two values have to
        /// match for the code to be exchanged.
        /// </summary>
        private const string VkOAuthRedirectUri = "https://game.example/vk_redirect.html";
        /// <summary>
        /// HandleVkDeepLink accepts only URLs that start with this scheme and path, compared
        /// case-insensitively.
        /// </summary>
        private const string VkAppCallbackUri = "tacticalshooter://auth/vk";
        private const string RegisterAutoLoginUrl = "https://game.example/TS/register_auto_login.php";
        /// <summary>
        /// This key and the state key are written in SignInWithVkWebCoroutine and read when the
        /// code comes back. LoginWithVkOnServer deletes both on every outcome that finishes.
        /// </summary>
        private const string VkPkceVerifierKey = "VK_PKCE_VERIFIER";
        private const string VkOAuthStateKey = "VK_OAUTH_STATE";
        /// <summary>
        /// ShowLoginOrContinue reads this flag and reopens the Old panel and wizard when no session
        /// exists. Nothing in this class clears it.
        /// </summary>
        private const string PrefsWizardPending = "AuthWizard_Pending";

        /// <summary>
        /// Clipboard polling state for the VK browser flow. Update polls only while a code is
        /// awaited, no login is running and the next poll time has passed.
        /// </summary>
        private bool _vkAwaitingEditorCode;
        private bool _vkEditorLoginInProgress;
        private float _vkEditorClipboardPollAt;
        private bool _vkEditorMissingDeviceIdWarned;

        /// <summary>
        /// A static async load of MainMenu held at activation, so it survives this component being
        /// recreated. ResetForNewLoadingScene nulls it.
        /// </summary>
        private static AsyncOperation mainMenuPreloadOperation;
        private static bool isMainMenuPreloaded;

        private const string GooglePlayInstallerPackage = "com.android.vending";
        private const string RuStoreInstallerPackage = "ru.vk.store";
        private const string GooglePlayAppUrl = "https://play.google.com/store/apps/details?id=com.Tallafen.TacticalShooter";
        private const string RuStoreAppUrl = "https://www.rustore.ru/catalog/app/com.Tallafen.TacticalShooter";
        /// <summary>
        /// PlayerPrefs key that holds the remaining queue of legacy background indices as
        /// comma-separated integers, read and written by GetNextBackgroundIndex.
        /// </summary>
        private const string BackgroundOrderPrefsKey = "LoadingScript.BackgroundOrder";

        /// <summary>
        /// Builds a diagnostic string recursively. For an AggregateException it walks every entry
        /// in InnerExceptions rather than only InnerException, which exposes just the first one.
        /// </summary>
        private string GetFullExceptionInfo(Exception ex)
        {
            if (ex == null)
                return "Exception is null";

            string info = "Exception: " + ex.Message + "\nType: " + ex.GetType().Name;
            if (ex.StackTrace != null)
                info += "\nStackTrace:\n" + ex.StackTrace;
            else
                info += "\nStackTrace: <null>";

            if (ex is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                    info += "\n--- Inner Exception ---\n" + GetFullExceptionInfo(inner);
            }
            else if (ex.InnerException != null)
            {
                info += "\n--- Inner Exception ---\n" + GetFullExceptionInfo(ex.InnerException);
            }
            return info;
        }

        private void Awake()
        {
            // Runs in Awake, before Start's splash wait, so the background and logo are already
            // set when the scene first renders.
            DisplayRandomBackgroundSprite();
            Menu.DestroyPersistentInstanceForLoadingScene();
        }

        /// <summary>
        /// После logout / обрыва сессии инициализация завершена → сразу окно входа (SignInView).
        /// </summary>
        private void FallbackToLoginPanel()
        {
            if (noticePanel != null)
                noticePanel.SetActive(false);
            // The session is cleared before the UI is unlocked, so the sign-in view appears on an
            // empty session.
            SessionManager.ClearSession();
            SetInfoText("Выберите способ входа");
            SetProgress(1f);
            // Unlocking must come before ShowSignInView; otherwise ShowSignInView returns early
            // and nothing is shown.
            UnlockAuthUi();
            ShowSignInView();
        }

        public bool IsMainMenuPreloaded => isMainMenuPreloaded;
        /// <summary>
        /// While activation is held back, async scene loading stops at 0.9, so dividing by 0.9 maps
        /// that point to 1. For example, progress 0.45 reports 0.5, and the clamp keeps 1.0 after
        /// activation finishes the load.
        /// </summary>
        public float MainMenuPreloadProgress => (mainMenuPreloadOperation != null) ? Mathf.Clamp01(mainMenuPreloadOperation.progress / 0.9f) : 0f;

        /// <summary>
        /// Новый визит в TitleScene из MainMenu/Menu: сбрасываем флаги статического preload,
        /// иначе повторный PreloadMainMenuSceneCoroutine не загружает MainMenu (isMainMenuPreloaded уже true)
        /// и после «майнхром» остаётся LoadingScene без главного меню.
        /// </summary>
        public static void ResetForNewLoadingScene()
        {
            // versionCheckedThisSession and the static background index are left alone here, so a
            // return trip skips the version check and keeps the same background.
            _loadingFlowStarted = false;
            UserAccountPreloadAttempts.Clear();
            mainMenuPreloadOperation = null;
            isMainMenuPreloaded = false;
            mainMenuPreloadStarted = false;
        }

        private IEnumerator Start()
        {
            // A second Start in the same process, after the flow has already begun, exits before
            // doing anything.
            if (_loadingFlowStarted)
                yield break;
            _loadingFlowStarted = true;

            // Everything after this line waits for the startup splash to finish.
            yield return LoadingSplashController.WaitForStartup();
            DeviceLogger.Init(true);

            Debug.Log("[LOADING] ✅ Using saved FPS settings from PlayerStatusManager");
            SessionManager.MigrateFromPlayerPrefs();

            playerStatusManager = PlayerStatusManager.Instance;

            if (playerStatusManager != null)
            {
                playerStatusManager.ForceHideWaitOverlay();
                // Всегда стартуем со стартовой мелодии на этапе прелоадера, независимо от того,
                // стоит ли выбранный трек главного меню в настройках.
                playerStatusManager.PlayPreloaderMusic();
                playerStatusManager.EnsureSessionServicesReady();
            }

            // LogoutUserFix sets this flag before reloading. It is deleted at once so that it
            // affects only this one start.
            if (PlayerPrefs.GetInt("ShowLogin", 0) == 1)
            {
                PlayerPrefs.DeleteKey("ShowLogin");
                PlayerPrefs.Save();
                _pendingSignInAfterVersionCheck = true;
            }

            ApplyLoadingPerformanceSettings();
            Menu.SyncMenuVisibilityToActiveSceneIfPresent();
            
            // prog_txt and ver_txt are dereferenced without checks here, so both must be assigned
            // in the scene.
            ver_txt.text = Application.version;
            add_info_txt.text = null;
            if (prog_slider != null)
                prog_slider.interactable = false;
            prog_slider.value = 0f;
            prog_txt.text = "0.0 %";

            // The Google button is hidden at boot. The listener below is still attached in case
            // something shows the button later.
            if (googleSignInButton != null)
                googleSignInButton.gameObject.SetActive(false);

            if (googleSignInButton != null)
                googleSignInButton.onClick.AddListener(SignInWithGoogle);
            if (vkSignInButton != null)
                vkSignInButton.onClick.AddListener(SignInWithVK);
            if (openMainContButton != null)
                openMainContButton.onClick.AddListener(OpenOldPanel);
            if (openAuthWizardButton != null)
                openAuthWizardButton.onClick.AddListener(OpenAuthWizard);
            if (closeMainContButton != null)
                closeMainContButton.onClick.AddListener(CloseAuthWizard);
            if (closeOldPanelButton != null)
                closeOldPanelButton.onClick.AddListener(CloseOldPanel);

            if (authWizard != null)
            {
                // Login success from the wizard runs OnWizardLoginSuccess as a coroutine on this
                // component, so it stops if this object is destroyed.
                authWizard.onLoginSuccess = userId => StartCoroutine(OnWizardLoginSuccess(userId));
                authWizard.onCloseToSignInView = CloseOldPanel;
            }

            // Every auth panel stays hidden until the flow unlocks it. This prevents a flash of
            // the login UI before the session check.
            HideAllAuthUiAtBoot();

            // Both handlers are removed in OnDestroy. The absoluteURL check covers a cold start
            // launched by a deep link, where the activation event may not fire.
            SceneManager.sceneLoaded += OnSceneLoaded;
            Application.deepLinkActivated += OnDeepLinkActivated;
            if (!string.IsNullOrEmpty(Application.absoluteURL))
            {
                Debug.Log("[VK] absoluteURL on start: " + Application.absoluteURL);
                OnDeepLinkActivated(Application.absoluteURL);
            }

            InitializeLoadingAnimation();

            // Only the first visit in a process runs the full version sequence. Later visits
            // unlock the UI at once and either validate the stored session at 90% progress or show
            // sign-in at 100%.
            if (!versionCheckedThisSession)
            {
                StartCoroutine(FullLoadingSequence());
            }
            else
            {
                UnlockAuthUi();
                if (SessionManager.HasSession)
                {
                    SetInfoText("Проверка сессии...");
                    SetProgress(0.9f);
                    StartCoroutine(ValidateAndContinue());
                }
                else
                {
                    SetInfoText("Выберите способ входа");
                    PlayMenuMusicPending = true;
                    UnlockAuthUi();
                    ShowSignInView();
                    SetProgress(1f);
                }
            }

            // Coroutines run synchronously up to their first yield, and FullLoadingSequence yields
            // before it sets any text. That leaves the info label empty at this point, so a
            // generic loading message fills it.
            if (string.IsNullOrEmpty(info_txt.text))
                SetInfoText("Загрузка...");
        }

        private void Update()
        {
            // The check order matters: an in-flight login stops polling first, then the 0.35 s
            // unscaled throttle, then whether a code is awaited at all. For example, a poll at t =
            // 10.00 schedules the next one no earlier than t = 10.35.
            if (_vkEditorLoginInProgress)
                return;
            if (Time.unscaledTime < _vkEditorClipboardPollAt)
                return;
            if (!_vkAwaitingEditorCode)
                return;
            _vkEditorClipboardPollAt = Time.unscaledTime + 0.35f;
            TryConsumeVkCodeFromClipboard();
        }

        /// <summary>Те же настройки FPS, что в Loading (ValidateAndContinue ходит в MainMenu без Loading).</summary>
        private void ApplyLoadingPerformanceSettings()
        {
            // The stored index points into LoadingAvailableFps, which is 30, 60, 90, 120, 144, 165
            // and 240. Default index 1 gives 60 fps. An out-of-range index such as 9 also falls
            // back to 60.
            int idx = PlayerPrefs.GetInt("CurrentFpsIndex", 1);
            if (idx < 0 || idx >= LoadingAvailableFps.Length)
                idx = 1;
            int targetFpsValue = LoadingAvailableFps[idx];
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.Instance.ApplyFpsSettings(targetFpsValue);
            else
            {
                // Without PlayerStatusManager, vSync is switched off directly, because Unity
                // ignores targetFrameRate while vSyncCount is non-zero.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = targetFpsValue;
            }
        }

        /// <summary>
        /// Облегчённая анимация загрузки на устройствах с малым объёмом RAM/видеопамяти.
        /// </summary>
        private bool UseLightweightLoadingAnimation()
        {
            // Sizes are in megabytes, and zero or negative values are treated as unknown and
            // ignored. With 3072 MB of RAM the result is true; with 6144 MB of RAM and 2048 MB of
            // video memory it is false.
            int systemMemoryMb = SystemInfo.systemMemorySize;
            int graphicsMemoryMb = SystemInfo.graphicsMemorySize;
            return systemMemoryMb > 0 && systemMemoryMb <= 4096 ||
                   graphicsMemoryMb > 0 && graphicsMemoryMb <= 1024;
        }

        private void OnDestroy()
        {
            // The scene and deep-link events are static, so they must be removed, or a destroyed
            // instance would still receive callbacks. StopAllCoroutines also ends any ban check,
            // preload or animation still running.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Application.deepLinkActivated -= OnDeepLinkActivated;
            StopAllCoroutines();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Reacts only to MainMenu loading. It starts the menu bootstrap as a coroutine on this
            // component.
            if (scene.name == "MainMenu")
            {
                SetInfoText("Главное меню");
                StartCoroutine(SessionUiBootstrap.BootstrapMainMenuAfterSceneActivation());
            }
        }

        private IEnumerator FullLoadingSequence()
        {
            // About two seconds of staged waits come before the network check.
            yield return new WaitForSeconds(0.5f);
            SetInfoText("Проверка системы...");
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(0.5f);
            SetInfoText("Проверка системы...");
            yield return new WaitForSeconds(0.5f);
            yield return StartCoroutine(CheckVersionCoroutine_Standoff());
            // This is set only after the version coroutine returns, including the login or session
            // branch it chains into. It is also set when that coroutine stopped on a blocking
            // panel.
            versionCheckedThisSession = true;
        }

        private string GetUpdateStoreUrl()
        {
            // Returns the RuStore catalog page for every caller.
            return RuStoreAppUrl;
        }

        // Проверка версии игры с сервером
        private IEnumerator CheckVersionCoroutine_Standoff()
        {
            // Progress moves from 0.2 to 0.5 while the request runs, as 0.2 + 0.3 × request
            // progress; halfway through, that gives 0.35.
            SetInfoText("Проверка обновлений...");
            SetProgress(0.2f);
            var versionRequest = UnityWebRequest.Get("https://game.example/TS/version.json");
            var op = versionRequest.SendWebRequest();
            while (!op.isDone)
            {
                SetProgress(0.2f + (0.3f * op.progress));
                yield return null;
            }
            SetProgress(0.5f);
            yield return new WaitForSeconds(0.5f);

            // Приоритет запуска музыки: сначала пытаемся стартануть через PlayerStatusManager
            var psm = PlayerStatusManager.Instance;
            // Preloader music is started again after the request completes, whether or not it
            // succeeded.
            if (psm != null)
            {
                psm.PlayPreloaderMusic();
            }
            else
            {
                Debug.LogWarning("[LoadingScript] Не удалось воспроизвести загрузочную музыку. PlayerStatusManager не найден.");
            }
            // Outcomes are checked in order: unparsable config, maintenance, supported version,
            // outdated version, then unsupported. A request failure skips all of them and goes
            // straight to login.
            if (versionRequest.result == UnityWebRequest.Result.Success)
            {
                // The body is trimmed before parsing. JsonUtility throws on malformed JSON; the
                // catch logs it and leaves config null, and the null case continues to login.
                string json = versionRequest.downloadHandler.text.Trim();
                VersionConfig config = null;
                try { config = JsonUtility.FromJson<VersionConfig>(json); } catch (Exception ex) { Debug.LogError("[LOADING] Failed to parse version.json: " + ex.Message); }
                if (config == null)
                {
                    SetProgress(0.7f);
                    yield return new WaitForSeconds(0.5f);
                    yield return StartCoroutine(ShowLoginOrContinue());
                    yield break;
                }
                // --- Проверка технических работ ---
                if (config.maintenance != null && config.maintenance.enabled)
                {
                    // The footer is appended after a blank line only when it is present.
                    var maint = config.maintenance;
                    string fullMsg = maint.message;
                    if (!string.IsNullOrEmpty(maint.footer))
                        fullMsg += "\n\n" + maint.footer;

                    // When play is allowed, only the acknowledge button is offered, and the
                    // coroutine spins each frame until that callback sets the local flag.
                    if (maint.canPlay)
                    {
                        // Можно продолжить — показываем ОДИН раз и ждём закрытия
                        bool panelClosed = false;
                        ShowUpdatePanel(
                            string.IsNullOrEmpty(maint.header) ? "Технические работы" : maint.header,
                            fullMsg,
                            "",
                            "Понятно",
                            "",
                            () => { panelClosed = true; },
                            null
                        );
                        // The cancel button on the directly referenced notice panel is hidden
                        // after the panel is shown, so only the acknowledge button remains.
                        if (noticeCancelButton != null) noticeCancelButton.gameObject.SetActive(false);
                        while (!panelClosed)
                            yield return null;
                        if (noticePanel != null) noticePanel.SetActive(false);
                        // Продолжаем загрузку
                    }
                    else
                    {
                        // Нельзя продолжить — показываем и ничего не делаем
                        ShowUpdatePanel(
                            string.IsNullOrEmpty(maint.header) ? "Технические работы" : maint.header,
                            fullMsg,
                            "",
                            "Выйти",
                            "",
                            () => Application.Quit(),
                            null
                        );
                        // Play is blocked: the panel offers only quitting, and the coroutine ends,
                        // leaving loading halted on that panel.
                        if (noticeCancelButton != null) noticeCancelButton.gameObject.SetActive(false);
                        yield break;
                    }
                }
                // --- Конец проверки технических работ ---
                string myVersion = Application.version;
                // All comparisons are exact string matches with Application.version, and missing
                // arrays count as empty. For example, version 1.4 with latest 1.5 and allowed
                // holding 1.4 is supported and continues without a prompt.
                bool isLatest = myVersion == config.latest;
                bool isOutdated = Array.Exists(config.outdated ?? new string[0], v => v == myVersion);
                bool isSupported = isLatest || Array.Exists(config.allowed ?? new string[0], v => v == myVersion);
                // Supported is tested before outdated, so a version listed both as allowed and as
                // outdated continues silently.
                if (isSupported)
                {
                    SetProgress(0.7f);
                    yield return new WaitForSeconds(0.5f);
                    yield return StartCoroutine(ShowLoginOrContinue());
                    yield break;
                }
                // Both buttons close the optional update panel and loading continues. The update
                // button also opens the store page first.
                if (isOutdated)
                {
                    string msg = "Доступна новая версия игры!\nРекомендуем обновить для лучшей совместимости.\n\n" +
                        $"Ваша версия — {myVersion}" + "\n" + $"Последняя — {config.latest}";
                    bool panelClosed = false;
                    ShowUpdatePanel(
                        "Доступно обновление",
                        msg,
                        "",
                        "Обновить",
                        "Продолжить",
                        () => { Application.OpenURL(GetUpdateStoreUrl()); panelClosed = true; },
                        () => { panelClosed = true; }
                    );
                    while (!panelClosed)
                        yield return null;
                    if (noticePanel != null) noticePanel.SetActive(false);
                    SetProgress(0.7f);
                    yield return new WaitForSeconds(0.5f);
                    yield return StartCoroutine(ShowLoginOrContinue());
                    yield break;
                }
                // For an unsupported version, neither callback closes the panel or continues
                // loading. The player can only open the store or quit.
                string msgUnsupported = "Ваша версия клиента больше не поддерживается!\nДля продолжения игры необходимо обновить приложение.\n\n" +
                    $"Ваша версия — {myVersion}" + "\n" + $"Минимальная — {config.latest}";
                ShowUpdatePanel(
                    "Обновление обязательно",
                    msgUnsupported,
                    "",
                    "Обновить",
                    "Выйти",
                    () => Application.OpenURL(GetUpdateStoreUrl()),
                    () => Application.Quit()
                );
                yield break;
            }
            else
            {
                // A failed version request is not fatal: the error is shown and loading moves on
                // to the session or login step.
                SetInfoText("Ошибка проверки версии. Попробуйте позже.");
                SetProgress(0.7f);
                yield return new WaitForSeconds(0.5f);
                yield return StartCoroutine(ShowLoginOrContinue());
                yield break;
            }
        }

        // ─── Панели входа (SignInView) ───

        private void HideAllAuthUiAtBoot()
        {
            // Each panel is hidden individually and null-checked, so a missing reference is
            // skipped.
            if (signInViewPanel != null) signInViewPanel.SetActive(false);
            if (oldPanel != null) oldPanel.SetActive(false);
            if (authWizard != null) authWizard.Hide();
        }

        /// <summary>
        /// Показывать UI входа только после: новый? → версия → сессия?.
        /// До этого soft-reset сессия может выглядеть valid и сразу открыть Main.
        /// </summary>
        private void UnlockAuthUi()
        {
            _authUiUnlocked = true;
            // Replays a deferred Old-panel request exactly once: the sign-in view is shown first,
            // then Old is opened on top.
            if (_openOldPanelAfterUnlock)
            {
                _openOldPanelAfterUnlock = false;
                ShowSignInView();
                OpenOldPanel();
            }
        }

        private void ShowSignInView()
        {
            // Hides the wizard and the Old panel, then activates SignInView together with every
            // inactive ancestor.
            if (!_authUiUnlocked)
                return;
            if (authWizard != null) authWizard.Hide();
            if (oldPanel != null) oldPanel.SetActive(false);
            if (signInViewPanel != null)
                SetPanelHierarchyActive(signInViewPanel, true);
        }

        /// <summary>
        /// Активирует панель и все предки в иерархии.
        /// Без этого панель может не отображаться, если один из родителей выключен.
        /// </summary>
        private static void SetPanelHierarchyActive(GameObject panel, bool active)
        {
            // Walks up the parents, switching on each one that is inactive, so the panel can show
            // even inside a disabled branch. Deactivation touches only the panel itself.
            if (panel == null) return;
            if (active)
            {
                Transform t = panel.transform.parent;
                while (t != null)
                {
                    if (!t.gameObject.activeSelf)
                        t.gameObject.SetActive(true);
                    t = t.parent;
                }
            }
            panel.SetActive(active);
        }

        private bool IsOldPanelVisible()
        {
            // Uses activeInHierarchy, so Old counts as hidden when any ancestor is inactive.
            return oldPanel != null && oldPanel.activeInHierarchy;
        }

        /// <summary>SignInView → Old. Из Old: сначала Old (если скрыт), потом AuthWizard.</summary>
        public void OpenOldPanel()
        {
            // A call before unlock is recorded and replayed by UnlockAuthUi instead of opening
            // anything.
            if (!_authUiUnlocked)
            {
                _openOldPanelAfterUnlock = true;
                return;
            }
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();
            if (oldPanel == null)
            {
                Debug.LogWarning("[LoadingScript] oldPanel не привязан в Inspector!");
                return;
            }
            // Если Old — дочерний объект SignInView, отключение SignInView скрыло бы и Old.
            bool oldIsChild = signInViewPanel != null &&
                              oldPanel.transform.IsChildOf(signInViewPanel.transform);
            // If Old sits under SignInView, the parent must stay active; otherwise Old would be
            // hidden along with it. If Old is separate, SignInView is switched off.
            if (oldIsChild)
                SetPanelHierarchyActive(signInViewPanel, true);
            else if (signInViewPanel != null)
                signInViewPanel.SetActive(false);
            SetPanelHierarchyActive(oldPanel, true);
            // When the wizard is ready it opens together with Old, so one tap from SignInView
            // reaches the wizard.
            if (authWizard != null && authWizard.IsReady)
                authWizard.Open();
            else if (authWizard != null)
                Debug.LogWarning("[LoadingScript] AuthWizard не готов — префабы и контейнеры на Old.");
        }

        /// <summary>Из Old (оба окна видны) → AuthWizard сверху.</summary>
        public void OpenAuthWizard()
        {
            // If Old is not visible, the call is routed through OpenOldPanel, which opens Old and
            // the wizard together.
            if (!_authUiUnlocked) return;
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();
            if (!IsOldPanelVisible())
            {
                OpenOldPanel();
                return;
            }
            if (authWizard != null && authWizard.IsReady)
                authWizard.Open();
            else
                Debug.LogWarning("[LoadingScript] AuthWizard не готов — префабы и контейнеры на Old.");
        }

        /// <summary>Закрыть AuthWizard, остаться на Old.</summary>
        public void CloseAuthWizard()
        {
            // Only the wizard is hidden; the Old panel stays visible underneath it.
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();
            if (authWizard != null) authWizard.Hide();
        }

        /// <summary>Закрыть Old и AuthWizard → SignInView.</summary>
        public void CloseOldPanel()
        {
            // ShowSignInView does nothing before unlock, so calling this early only hides the
            // panels.
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();
            if (authWizard != null) authWizard.Hide();
            if (oldPanel != null) oldPanel.SetActive(false);
            ShowSignInView();
        }

        private void HideAuthPanels()
        {
            // Hides all three panels without checking the unlock flag. The login paths call this
            // once credentials have been accepted.
            if (authWizard != null) authWizard.Hide();
            if (oldPanel != null) oldPanel.SetActive(false);
            if (signInViewPanel != null) signInViewPanel.SetActive(false);
        }

        private IEnumerator OnWizardLoginSuccess(int userId)
        {
            // The success notice is closed either by the player or after 2.5 s of unscaled time,
            // whichever comes first. For example, a tap at 0.8 s continues at once. With no
            // NoticeManager, a fixed 1 s scaled wait is used instead. The ban check always
            // follows.
            HideAuthPanels();
            PlayerStatusManager.Instance?.HandleAccountChanged(userId);
            SetInfoText("Вход выполнен. Загрузка...");
            SetProgress(0.9f);
            var nm = noticeManager != null ? noticeManager : NoticeManager.Resolve();
            if (nm != null)
            {
                bool dismissed = false;
                nm.FastSuccess("ВХОД УСПЕШЕН", "Добро пожаловать!", "Сейчас загрузим меню...",
                    () => dismissed = true);
                float wait = 0f;
                while (!dismissed && wait < 2.5f)
                {
                    wait += Time.unscaledDeltaTime;
                    yield return null;
                }

                if (!dismissed)
                    nm.DismissNotice();
            }
            else
            {
                yield return new WaitForSeconds(1f);
            }

            yield return StartCoroutine(CheckBanCoroutine(userId));
        }

        private IEnumerator ShowLoginOrContinue()
        {
            // Called by every version outcome that lets loading continue. It unlocks the UI before
            // deciding between session validation and the sign-in view.
            UnlockAuthUi();
            SetProgress(0.8f);
            if (SessionManager.HasSession)
            {
                SetInfoText("Проверка сессии...");
                SetProgress(0.85f);
                yield return StartCoroutine(ValidateAndContinue());
            }
            else
            {
                SetInfoText("Выберите способ входа");
                SetProgress(1f);
                ShowSignInView();
                if (_pendingSignInAfterVersionCheck)
                {
                    _pendingSignInAfterVersionCheck = false;
                }
                // A pending-wizard flag reopens Old, and through it the wizard, but only once the
                // wizard reports that it is ready.
                if (PlayerPrefs.GetInt(PrefsWizardPending, 0) == 1 &&
                    authWizard != null && authWizard.IsReady)
                {
                    OpenOldPanel();
                }
            }

            if (string.IsNullOrEmpty(info_txt.text))
                SetInfoText("Загрузка...");
        }

        private bool _pendingSignInAfterVersionCheck;

        private IEnumerator ValidateAndContinue()
        {
            UnlockAuthUi();
            // Only manual, VK and Google sessions are validated with the server. A session of any
            // other kind is cleared and the sign-in view is shown.
            if (SessionManager.IsManual || SessionManager.IsVk || SessionManager.IsGoogle)
            {
                SetInfoText("Проверка авторизации...");
                SetProgress(0.9f);
                yield return StartCoroutine(ValidateSessionTokenCoroutine());
            }
            else
            {
                SessionManager.ClearSession();
                SetInfoText("Выберите способ входа");
                SetProgress(1f);
                ShowSignInView();
            }
        }

        private IEnumerator ValidateSessionTokenCoroutine()
        {
            int userId = SessionManager.UserId;
            string token = SessionManager.SessionToken;

            // A user id of zero or less, or an empty token, skips the request entirely and is
            // treated as an expired session.
            if (userId <= 0 || string.IsNullOrEmpty(token))
            {
                Debug.LogWarning("[Session] Token validation skipped: empty session");
                SessionManager.ClearSession();
                SetInfoText("Сессия истекла. Войдите заново.");
                SetProgress(1f);
                ShowSignInView();
                yield break;
            }

            WWWForm form = new WWWForm();
            form.AddField("user_id", userId);
            form.AddField("token", token);

            using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/TS/validate_session.php", form))
            {
                yield return www.SendWebRequest();
                // The body must contain "valid" but not "invalid", because "invalid" itself
                // contains "valid". A network failure also falls into the else branch and clears
                // the session.
                if (www.result == UnityWebRequest.Result.Success && www.downloadHandler.text.Contains("valid") &&
                    !www.downloadHandler.text.Contains("invalid"))
                {
                    SetInfoText("Вход выполнен. Загрузка...");
                    SetProgress(0.95f);
                    
                    // Ban check doesn't require auth token (uses public user_id param)
                    yield return StartCoroutine(CheckBanCoroutine(userId));
                }
                else
                {
                    Debug.Log("[Session] Token validation failed: " + www.downloadHandler?.text);
                    SessionManager.ClearSession();
                    SetInfoText("Сессия истекла. Войдите заново.");
                    SetProgress(1f);
                    ShowSignInView();
                }
            }
        }

        private IEnumerator CheckBanCoroutine(int userId)
        {
            // Progress moves from 0.95 to 0.99 as 0.95 + 0.04 × request progress; halfway through,
            // that gives 0.97.
            SetProgress(0.95f);
            var form = new WWWForm();
            form.AddField("user_id", userId);
            UnityWebRequest www = UnityWebRequest.Post(checkBanUrl, form);
            var op = www.SendWebRequest();
            while (!op.isDone)
            {
                SetProgress(0.95f + 0.04f * op.progress);
                yield return null;
            }
            SetProgress(0.99f);
            if (www.result == UnityWebRequest.Result.Success)
            {
                var banResponse = JsonUtility.FromJson<BanResponse>(www.downloadHandler.text);
                // is_banned values 1 and 2 show the ban panel and stop the flow. ShowBanPanel
                // treats 1 as permanent and 2 as time-limited. Any other value proceeds to the
                // menu.
                if (banResponse.is_banned == 1 || banResponse.is_banned == 2)
                {
                    ShowBanPanel(banResponse);
                    yield break;
                }
                else
                {
                    SetProgress(0.99f);
                    yield return new WaitForSeconds(0.5f);
                    // When GameRestarter.ShouldRestartAfterAccountSwitch returns true for this id,
                    // its restart coroutine completes before any preload starts. Otherwise only
                    // the logout marker is cleared.
                    if (GameRestarter.ShouldRestartAfterAccountSwitch(userId))
                        yield return GameRestarter.RestartPersistentStateBeforeMainMenu(userId);
                    else
                        GameRestarter.ClearLogoutMarker();

                    Coroutine userDataPreload = null;
                    // The user data preload starts only for a positive id that has not been
                    // attempted in this process. Otherwise only the menu load message is shown.
                    if (userId > 0 && !UserAccountPreloadAttempts.Contains(userId))
                    {
                        SetInfoText("Загрузка данных пользователя...");
                        userDataPreload = StartCoroutine(PreloadUserAccountDataCoroutine(userId));
                    }
                    else
                    {
                        SetInfoText("Загрузка меню...");
                    }

                    // Предзагружаем тяжёлую MainMenu coroutine-ой вместо обычной активации. Так LoadingScene
                    // остаётся живым пока MainMenu инициализируется, и не появляется чёрный экран между
                    // TitleScene и главным меню.
                    yield return StartCoroutine(PreloadMainMenuSceneCoroutine());
                    // The scene preload is awaited first while the user data coroutine keeps
                    // running alongside it. Activation waits for both to finish.
                    if (userDataPreload != null)
                        yield return userDataPreload;
                    SetProgress(1f);
                    yield return new WaitForSeconds(0.5f);
                    
                    // After a timeout, the preload has already allowed activation. The fallback
                    // synchronous load runs when no operation exists, for example when
                    // BeginMainMenuPreload found MainMenu already active and created none.
                    if (isMainMenuPreloaded && mainMenuPreloadOperation != null)
                    {
                        // Теперь MainMenu полностью прогрет → активация мгновенна, без чёрного экрана.
                        mainMenuPreloadOperation.allowSceneActivation = true;
                        Debug.Log("[LOADING] 🎬 MainMenu scene activated from preload!");
                    }
                    else
                    {
                        // Фоллбэк: пре-лоад не отработал — грузим обычным способом.
                        SceneManager.LoadScene("MainMenu");
                    }
                }
            }
            else
            {
                // After a failed ban request, the sign-in view is shown if the session has
                // disappeared. Otherwise the player can retry, which starts this coroutine again,
                // or cancel, which clears the session and returns to sign-in.
                SetInfoText("Ошибка проверки бана: " + www.error);
                SetProgress(1f);
                yield return new WaitForSeconds(2f);
                if (!SessionManager.HasSession)
                {
                    ShowSignInView();
                    yield break;
                }
                ShowUpdatePanel(
                    "Сеть",
                    "Не удалось проверить бан. Повторить?",
                    "",
                    "Повторить",
                    "Выйти",
                    () => { if (noticePanel != null) noticePanel.SetActive(false); StartCoroutine(CheckBanCoroutine(userId)); },
                    () => { SessionManager.ClearSession(); ShowSignInView(); }
                );
            }
        }

        private IEnumerator PreloadUserInventoryCoroutine(int userId)
        {
            // Authenticated GET with an 8 s timeout. Data is staged only when the request succeeds
            // and Inventory accepts the body; any failure is logged and never blocks the menu.
            if (userId <= 0)
                yield break;

            string inventoryUrl = "https://vps.game.example:8888/api/inventory";
            using (UnityWebRequest request = SessionManager.CreateAuthenticatedApiRequest(inventoryUrl, UnityWebRequest.kHttpVerbGET, userId))
            {
                request.timeout = 8;
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success &&
                    Inventory.StagePreloadedInventory(userId, request.downloadHandler?.text))
                {
                    yield break;
                }

                // The log distinguishes a body that Inventory rejected from a transport error.
                string reason = request.result == UnityWebRequest.Result.Success
                    ? "server returned invalid inventory data"
                    : request.error;
                Debug.LogWarning($"[LOADING] User inventory preload skipped for user {userId}: {reason}");
            }
        }

        private IEnumerator PreloadUserProfileCoroutine(int userId)
        {
            // The profile is fetched with a plain GET carrying no auth, and the avatar step runs
            // only after ProfileManager accepts the payload.
            string profileUrl = "https://vps.game.example:8888" + string.Format("/api/users/{0}/profile", userId);
            using (UnityWebRequest request = UnityWebRequest.Get(profileUrl))
            {
                request.timeout = 8;
                yield return request.SendWebRequest();

                string payload = request.downloadHandler?.text;
                if (request.result != UnityWebRequest.Result.Success ||
                    !ProfileManager.StagePreloadedProfile(userId, payload))
                {
                    Debug.LogWarning($"[LOADING] Profile preload skipped for user {userId}: {request.error ?? "invalid profile data"}");
                    yield break;
                }

                // Avatar prefetch is a cache warm-up only. It must never delay menu visibility or
                // block account switching, and every network/image failure falls back gracefully.
                string avatarUrl = null;
                // JObject.Parse throws on a non-object body and Value<int> throws on a non-numeric
                // version. Both are caught, so avatarUrl stays null and no download is attempted.
                // A missing avatar_version becomes 0.
                int avatarVersion = 0;
                try
                {
                    var profile = JObject.Parse(payload);
                    avatarUrl = profile["profile_image"]?.Value<string>();
                    avatarVersion = profile["avatar_version"]?.Value<int>() ?? 0;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[LOADING] Avatar preload skipped for user {userId}: {ex.Message}");
                }

                if (!string.IsNullOrWhiteSpace(avatarUrl))
                {
                    yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVersion, avatarUrl, _ => { });
                }
            }
        }

        private IEnumerator PreloadUserFriendsCoroutine(int userId)
        {
            string friendsUrl = "https://vps.game.example:8888/api/friends";
            // Authenticated GET with an 8 s timeout. Failure or rejected data is logged, and the
            // preload simply ends.
            using (UnityWebRequest request = SessionManager.CreateAuthenticatedApiRequest(friendsUrl, UnityWebRequest.kHttpVerbGET, userId))
            {
                request.timeout = 8;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success ||
                    !FriendsController.StagePreloadedFriends(userId, request.downloadHandler?.text))
                {
                    Debug.LogWarning($"[LOADING] Friends preload skipped for user {userId}: {request.error ?? "invalid friend data"}");
                    yield break;
                }
            }
        }

        private IEnumerator PreloadUserClanCoroutine(int userId)
        {
            // Membership is staged first. The payload is then parsed again with JsonUtility only
            // to find the clan avatar.
            string membershipUrl = "https://vps.game.example:8888" + string.Format("/api/clans/membership?userId={0}", userId);
            using (UnityWebRequest request = UnityWebRequest.Get(membershipUrl))
            {
                request.timeout = 8;
                yield return request.SendWebRequest();

                string payload = request.downloadHandler?.text;
                if (request.result != UnityWebRequest.Result.Success ||
                    !Menu.StagePreloadedClanMembership(userId, payload))
                {
                    Debug.LogWarning($"[LOADING] Clan data preload skipped for user {userId}: {request.error ?? "invalid clan data"}");
                    yield break;
                }

                ClanMembershipResponse response = JsonUtility.FromJson<ClanMembershipResponse>(payload);
                string clanAvatarUrl = response != null ? response.clan?.avatar_url : null;
                // The clan avatar is downloaded only when the response says the user is in a clan
                // and supplies a non-blank URL. The completion callback ignores its result.
                if (response != null && response.inClan && !string.IsNullOrWhiteSpace(clanAvatarUrl))
                {
                    yield return UnifiedImageCache.DownloadUrlCoroutine(
                        clanAvatarUrl,
                        "clan_avatar_",
                        _ => { });
                }
            }
        }

        private IEnumerator PreloadUserPrivateChatsCoroutine(int userId)
        {
            // Posts the user id and the stored session token as form fields, with an 8 s timeout.
            WWWForm form = new WWWForm();
            form.AddField("userId", userId);
            SessionManager.AddTokenToForm(form);

            using (UnityWebRequest request = UnityWebRequest.Post("https://game.example/TS/get_chats.php", form))
            {
                request.timeout = 8;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success ||
                    !Menu.StagePreloadedPrivateChatCards(userId, request.downloadHandler?.text))
                {
                    Debug.LogWarning($"[LOADING] Private chat list preload skipped for user {userId}: {request.error ?? "invalid chat data"}");
                }
            }
        }

        private IEnumerator PreloadUserBattlePassCoroutine(int userId)
        {
            // Sends no request of its own. It only waits for PlayerStatusManager to fill both
            // Battle Pass caches, and skips waiting when the manager is missing or the session
            // belongs to another user.
            var manager = PlayerStatusManager.Instance;
            if (manager == null || SessionManager.UserId != userId)
            {
                Debug.LogWarning($"[LOADING] Battle Pass preload skipped for user {userId}: session services are unavailable.");
                yield break;
            }

            const float timeout = 8f;
            // Polls once per frame against real time, so time scale does not stretch the 8 s
            // limit. It returns as soon as both the catalog and the state are non-null.
            float deadline = Time.realtimeSinceStartup + timeout;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (manager.CachedBattlePassCatalog != null && manager.CachedBattlePassState != null)
                    yield break;
                yield return null;
            }

            if (manager.CachedBattlePassCatalog == null || manager.CachedBattlePassState == null)
            {
                Debug.LogWarning($"[LOADING] Battle Pass data was not ready before the preload timeout for user {userId}.");
            }
        }

        private IEnumerator PreloadUserAccountDataCoroutine(int userId)
        {
            // HashSet.Add returns false for an id already attempted, so repeat calls end at once.
            if (userId <= 0 || !UserAccountPreloadAttempts.Add(userId))
                yield break;

            // All six coroutines start before any is awaited, so they run in parallel. Total time
            // is set by the slowest one, each network request has an 8 s timeout, and the avatar
            // downloads add their own time.
            Coroutine inventory = StartCoroutine(PreloadUserInventoryCoroutine(userId));
            Coroutine profile = StartCoroutine(PreloadUserProfileCoroutine(userId));
            Coroutine friends = StartCoroutine(PreloadUserFriendsCoroutine(userId));
            Coroutine clan = StartCoroutine(PreloadUserClanCoroutine(userId));
            Coroutine privateChats = StartCoroutine(PreloadUserPrivateChatsCoroutine(userId));
            Coroutine battlePass = StartCoroutine(PreloadUserBattlePassCoroutine(userId));
            yield return inventory;
            yield return profile;
            yield return friends;
            yield return clan;
            yield return privateChats;
            yield return battlePass;
        }

        private void ShowBanPanel(BanResponse banResponse)
        {
            // The ID shown to the player comes from stored PlayerPrefs data, not from the ban
            // response.
            int storedUserId = SessionManager.GetStoredInt("UserID", 0);
            string header = GameLocalization.Translate(banResponse.is_banned == 1 ? "Ваша учётная запись заблокирована." : "Ваша учётная запись временно заблокирована.");
            string reasonLine = GameLocalization.Translate("Причина:") + " " + banResponse.reason;
            string dateLine = GameLocalization.Translate("Дата бана:") + " " + banResponse.ban_date;
            // is_banned 1 shows an unlimited term. Any other value formats ban_duration as minutes
            // through FormatBanDuration.
            string durationLine = banResponse.is_banned == 1
                ? (GameLocalization.Translate("Срок:") + " " + GameLocalization.Translate("Бессрочно"))
                : (GameLocalization.Translate("Срок:") + " " + FormatBanDuration(banResponse.ban_duration));
            string msg = $"{header}\n{reasonLine}\n{dateLine}\n{durationLine}" +
                $"\n\n{GameLocalization.Translate("Ваш ID:")} {storedUserId}";
            ShowUpdatePanel_Ban(
                "Учетная запись заблокирована",
                msg,
                "Обжаловать",
                "Выйти",
                () => { Application.OpenURL("https://support.example/appeal"); },
                () => { Application.Quit(); }
            );
        }

        private void ShowUpdatePanel_Ban(string header, string main, string acceptText, string cancelText, Action onAccept, Action onCancel)
        {
            // Differs from ShowUpdatePanel in the boolean passed to NoticeManager. Without a
            // NoticeManager it runs both callbacks, accept and then cancel.
            var nm = noticeManager != null ? noticeManager : NoticeManager.Resolve();
            if (nm != null)
                nm.ShowUpdatePanel(header, main, null, acceptText, cancelText, false, onAccept, onCancel);
            else
            {
                Debug.LogWarning("NoticeManager is not assigned!");
                onAccept?.Invoke();
                onCancel?.Invoke();
            }
        }

        private string FormatBanDuration(int banDuration)
        {
            // The input is in minutes. For example, 1500 gives 1 day (1440), 60 left over makes 1
            // hour, and the zero minutes part is omitted. Zero or negative input yields an empty
            // string.
            int days = banDuration / (60 * 24);
            int hours = (banDuration % (60 * 24)) / 60;
            int minutes = banDuration % 60;
            string result = "";
            if (days > 0)
                result += $"{days} дн. ";
            if (hours > 0)
                result += $"{hours} ч. ";
            if (minutes > 0)
                result += $"{minutes} мин.";
            return result.Trim();
        }

        // Асинхронная предзагрузка главного меню — исключает чёрный экран/круг перед стартом
        private IEnumerator PreloadMainMenuSceneCoroutine()
        {
            // Waits until progress reaches 0.9, the point where a load held at activation stops,
            // or until 30 s of unscaled time have passed.
            Debug.Log("[LOADING] 🎬 Starting async preload of MainMenu scene...");
            BeginMainMenuPreload();

            if (mainMenuPreloadOperation == null)
            {
                Debug.LogError("[LOADING] MainMenu preload operation was not created.");
                yield break;
            }
            
            // Блокируем автоматическую активацию сцены — сначала дожидаемся полного прогрева ассетов
            const float preloadTimeout = 30f;
            // Logs once per 10% step. For example, progress 0.37 falls in step 3 and logs 30%, and
            // later frames in the same step log nothing.
            float preloadWait = 0f;
            int lastProgressBucket = -1;
            while (mainMenuPreloadOperation.progress < 0.9f && preloadWait < preloadTimeout)
            {
                int progressBucket = Mathf.FloorToInt(mainMenuPreloadOperation.progress * 10f);
                if (progressBucket != lastProgressBucket)
                {
                    Debug.Log($"[LOADING] MainMenu preload progress: {progressBucket * 10}%");
                    lastProgressBucket = progressBucket;
                }
                preloadWait += Time.unscaledDeltaTime;
                yield return null;
            }
            
            // On timeout the scene is marked preloaded and activation is released at once. The
            // coroutine returns without the short settle pause.
            if (mainMenuPreloadOperation.progress < 0.9f)
            {
                Debug.LogWarning($"[LOADING] MainMenu preload timeout ({preloadTimeout}s), activating current operation.");
                isMainMenuPreloaded = true;
                mainMenuPreloadOperation.allowSceneActivation = true;
                yield break;
            }
            else
            {
                isMainMenuPreloaded = true;
                Debug.Log("[LOADING] ✅ MainMenu scene preloaded! Ready to activate.");
            }
            
            // Дополнительная пауза чтобы сцена полностью инициализировалась
            yield return new WaitForSeconds(0.2f);
        }

        private void BeginMainMenuPreload()
        {
            // A static guard means only the first call after a reset creates the load. Later calls
            // return whatever state the first call left.
            if (mainMenuPreloadStarted)
                return;
            mainMenuPreloadStarted = true;

            // If MainMenu is already the active scene, it counts as preloaded and no operation is
            // created.
            if (SceneManager.GetActiveScene().name == "MainMenu")
            {
                isMainMenuPreloaded = true;
                return;
            }

            // LoadSceneMode.Single replaces the loading scene once activated. Holding activation
            // keeps the loaded scene inactive until CheckBanCoroutine releases it. The null check
            // covers a load that failed to start.
            mainMenuPreloadOperation = SceneManager.LoadSceneAsync("MainMenu", LoadSceneMode.Single);
            if (mainMenuPreloadOperation != null)
                mainMenuPreloadOperation.allowSceneActivation = false;
        }

        public void DisplayRandomBackgroundSprite()
        {
            // The legacy image and the newer loading image are handled independently, and both are
            // updated when both are configured.
            bool hasLegacyBackgrounds = backgroundImage != null && backgroundSprites != null && backgroundSprites.Length > 0;
            bool hasLoadingBackgrounds = loadingBackgroundImage != null && HasUsableLoadingBackgrounds();

            // With neither source usable, only the logo position is reapplied, and only if the
            // legacy image already has a sprite.
            if (!hasLegacyBackgrounds && !hasLoadingBackgrounds)
            {
                if (backgroundImage != null && backgroundImage.sprite != null)
                {
                    ApplyLogoPosition();
                }
                else
                {
                    Debug.LogWarning("[LOADING] No background sprite is assigned.");
                }
                return;
            }

            if (hasLegacyBackgrounds)
            {
                int randomIndex;
                int backgroundCount = backgroundSprites.Length;
                // In play mode, the index chosen first in this process is reused while the sprite
                // count stays the same, so reloads keep the same background. A new index is drawn
                // from the persisted queue only on the first display or after the count changes.
                bool hasRememberedRandomGroup = Application.isPlaying &&
                                                processBackgroundIndex >= 0 &&
                                                processBackgroundIndex < backgroundSprites.Length &&
                                                processBackgroundCount == backgroundSprites.Length;

                if (hasRememberedRandomGroup)
                {
                    randomIndex = processBackgroundIndex;
                }
                else
                {
                    randomIndex = GetNextBackgroundIndex(backgroundCount);
                    // Edit-mode calls do not write the static process index, so they cannot fix
                    // the choice for the next play session.
                    if (Application.isPlaying)
                    {
                        processBackgroundIndex = randomIndex;
                        processBackgroundCount = backgroundSprites.Length;
                    }
                }

                lastBackgroundIndex = randomIndex;

                backgroundImage.enabled = true;
                backgroundImage.sprite = backgroundSprites[randomIndex];
                Debug.Log($"[LOADING] Background index={randomIndex}, sprite={backgroundSprites[randomIndex].name}, source=legacy");
            
                currentBackgroundId = randomIndex;
                currentOverlayId = -1;

                // When overlay Image objects exist, they are all switched off and only the one at
                // the same index is enabled. The single sprite overlay is then hidden. Otherwise
                // the sprite overlay path is used.
                bool useImageOverlays = backgroundOverlayImages != null && backgroundOverlayImages.Length > 0;
                if (useImageOverlays)
                {
                    for (int i = 0; i < backgroundOverlayImages.Length; i++)
                    {
                        if (backgroundOverlayImages[i] != null)
                            backgroundOverlayImages[i].gameObject.SetActive(false);
                    }

                    if (randomIndex < backgroundOverlayImages.Length && backgroundOverlayImages[randomIndex] != null)
                    {
                        backgroundOverlayImages[randomIndex].gameObject.SetActive(true);
                        currentOverlayId = randomIndex;
                        Debug.Log($"[LOADING] Background: {randomIndex}, Image overlay: {randomIndex}");
                    }
                    else
                    {
                        currentOverlayId = -1;
                        Debug.Log($"[LOADING] Background: {randomIndex} (no Image overlay)");
                    }

                    if (overlayImage != null)
                        overlayImage.enabled = false;
                }
                else if (overlayImage != null)
                {
                    // The sprite overlay is shown only when a sprite exists at the same index. In
                    // every other case it is hidden and the overlay id stays -1.
                    if (backgroundOverlaySprites != null && randomIndex < backgroundOverlaySprites.Length && backgroundOverlaySprites[randomIndex] != null)
                    {
                        currentOverlayId = randomIndex;
                        overlayImage.sprite = backgroundOverlaySprites[randomIndex];
                        overlayImage.enabled = true;
                        Debug.Log($"[LOADING] Background: {randomIndex}, Overlay: {randomIndex}");
                    }
                    else
                    {
                        overlayImage.enabled = false;
                        Debug.Log($"[LOADING] Background: {randomIndex} (no OverLine)");
                    }
                }
            }

            if (hasLoadingBackgrounds)
            {
                // The newer background is a uniform random pick each time, without the persisted
                // rotation used for legacy sprites.
                int randomIndex = UnityEngine.Random.Range(0, loadingBackgroundSprites.Length);
                loadingBackgroundImage.enabled = true;
                loadingBackgroundImage.sprite = loadingBackgroundSprites[randomIndex];
                Debug.Log($"[LOADING] Loading background index={randomIndex}, sprite={loadingBackgroundSprites[randomIndex].name}");
            }

            // When only the newer background was set, the ids are still -1, so the lookup uses the
            // -1 pair.
            ApplyLogoPosition();
        }

        private bool HasUsableLoadingBackgrounds()
        {
            // Usable means an image is assigned, at least two sprites exist, and the first two
            // entries are non-null.
            if (loadingBackgroundImage == null || loadingBackgroundSprites == null || loadingBackgroundSprites.Length < 2)
                return false;

            return loadingBackgroundSprites[0] != null && loadingBackgroundSprites[1] != null;
        }

        private int GetNextBackgroundIndex(int backgroundCount)
        {
            if (backgroundCount <= 1)
                return 0;

            List<int> orderedIndices = new List<int>();
            // The stored queue is filtered: non-numbers, out-of-range values and duplicates are
            // dropped. For example, with 3 backgrounds, "1,x,1,5" keeps only 1.
            string storedOrder = PlayerPrefs.GetString(BackgroundOrderPrefsKey, "");
            if (!string.IsNullOrEmpty(storedOrder))
            {
                string[] parts = storedOrder.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (int.TryParse(parts[i], out int storedIndex) &&
                        storedIndex >= 0 &&
                        storedIndex < backgroundCount &&
                        !orderedIndices.Contains(storedIndex))
                    {
                        orderedIndices.Add(storedIndex);
                    }
                }
            }
            // An empty or fully invalid queue starts over as a shuffled list of every index.
            if (orderedIndices.Count == 0)
            {
                for (int i = 0; i < backgroundCount; i++)
                    orderedIndices.Add(i);
                ShuffleBackgroundOrder(orderedIndices);
            }

            // Missing indices are appended in ascending order. In the example above, [1] becomes
            // [1,0,2]; 1 is returned and "0,2" is saved.
            if (orderedIndices.Count < backgroundCount)
            {
                for (int sceneIndex = 0; sceneIndex < backgroundCount; sceneIndex++)
                {
                    if (!orderedIndices.Contains(sceneIndex))
                        orderedIndices.Add(sceneIndex);
                }
            }

            int nextIndex = orderedIndices[0];
            orderedIndices.RemoveAt(0);

            if (orderedIndices.Count == 0)
            {
                for (int i = 0; i < backgroundCount; i++)
                    orderedIndices.Add(i);
                ShuffleBackgroundOrder(orderedIndices);

                // After a reshuffle, the first entry is swapped with a random later slot if it
                // equals the index just returned. This avoids showing the same background twice in
                // a row.
                if (orderedIndices.Count > 1 && orderedIndices[0] == nextIndex)
                {
                    int swapIndex = UnityEngine.Random.Range(1, orderedIndices.Count);
                    (orderedIndices[0], orderedIndices[swapIndex]) = (orderedIndices[swapIndex], orderedIndices[0]);
                }
            }

            // The remaining queue is saved immediately, so the next launch continues the rotation.
            PlayerPrefs.SetString(BackgroundOrderPrefsKey, string.Join(",", orderedIndices));
            PlayerPrefs.Save();
            return nextIndex;
        }

        private static void ShuffleBackgroundOrder(List<int> order)
        {
            // Fisher–Yates shuffle. Random.Range with integers excludes its upper bound, so i + 1
            // allows position i to stay in place.
            for (int i = order.Count - 1; i > 0; i--)
            {
                int swapIndex = UnityEngine.Random.Range(0, i + 1);
                (order[i], order[swapIndex]) = (order[swapIndex], order[i]);
            }
        }

        private void SignInWithGoogle()
        {
            // This only shows a notice. Both buttons close the notice panel and no sign-in is
            // attempted.
            ShowUpdatePanel(
                "Ошибка авторизации",
                "Вход через Google Play Games доступен только на Android устройствах.",
                "",
                "Ок",
                "Закрыть",
                () => { if (noticePanel != null) noticePanel.SetActive(false); },
                () => { if (noticePanel != null) noticePanel.SetActive(false); }
            );
        }

        private void SignInWithVK()
        {
            // An empty client id, or the placeholder, stops the flow with a configuration notice
            // before any OAuth state is created.
            if (string.IsNullOrEmpty(vkClientId) || vkClientId == "YOUR_VK_CLIENT_ID")
            {
                ShowUpdatePanel(
                    "VK не настроен",
                    "Укажи vkClientId в LoadingScript.",
                    "",
                    "Ок",
                    "",
                    () => { if (noticePanel != null) noticePanel.SetActive(false); },
                    null
                );
                return;
            }
            StartCoroutine(SignInWithVkWebCoroutine());
        }

        // ─── VK авторизация (OAuth с PKCE + открытие браузера) ───

        /// <summary>
        /// Старт VK OAuth с PKCE: открывает страницу авторизации VK ID и ждёт code из буфера обмена или deep link.
        /// </summary>
        private IEnumerator SignInWithVkWebCoroutine()
        {
            // The coroutine never yields before its end, so the whole setup runs within the
            // calling frame.
            SetInfoText("VK: авторизация...");

            // Генерируем state и code_verifier для безопасности
            string oauthState = Guid.NewGuid().ToString("N");
            string codeVerifier = GeneratePkceCodeVerifier();
            string codeChallenge = GeneratePkceCodeChallenge(codeVerifier);

            // State and verifier are kept in PlayerPrefs so they survive the app being
            // backgrounded while the browser is open. The deep-link and clipboard paths both read
            // them back.
            PlayerPrefs.SetString(VkOAuthStateKey, oauthState);
            PlayerPrefs.SetString(VkPkceVerifierKey, codeVerifier);
            PlayerPrefs.Save();

            // The scope parameter is left out entirely when vkScope is blank. Otherwise it is
            // trimmed and escaped like every other parameter.
            string scopeParam = string.IsNullOrWhiteSpace(vkScope)
                ? ""
                : "&scope=" + Uri.EscapeDataString(vkScope.Trim());
            string authUrl = VkAuthEndpoint
                             + "?response_type=code"
                             + "&client_id=" + Uri.EscapeDataString(vkClientId)
                             + "&redirect_uri=" + Uri.EscapeDataString(VkOAuthRedirectUri)
                             + "&state=" + Uri.EscapeDataString(oauthState)
                             + "&code_challenge=" + Uri.EscapeDataString(codeChallenge)
                             + "&code_challenge_method=S256"
                             + scopeParam;

            Debug.Log("[VK] Opening web auth URL: " + authUrl);
            SetInfoText("Открываем авторизацию VK...");
            Application.OpenURL(authUrl);

            // Arms clipboard polling in Update and resets the one-time warning and the last
            // fingerprint, so a fresh attempt can accept a code again.
            _vkAwaitingEditorCode = true;
            _vkEditorLoginInProgress = false;
            _vkEditorClipboardPollAt = 0f;
            _vkEditorMissingDeviceIdWarned = false;
            _lastEditorClipboardCode = "";
            Debug.Log("[VK] Ожидаем code из буфера обмена.");
            ShowUpdatePanel("VK вход (PC)",
                "После входа в VK скопируй полный deep link/URL с параметрами code и device_id (кнопка «Скопировать deep link» на странице возврата). Игра автоматически прочитает его из буфера обмена.",
                "",
                "Ок",
                "",
                () => { if (noticePanel != null) noticePanel.SetActive(false); },
                null
            );
            yield break;
        }

        private void TryConsumeVkCodeFromClipboard()
        {
            string clip = GUIUtility.systemCopyBuffer;
            if (string.IsNullOrWhiteSpace(clip))
                return;

            string code, deviceId, state;
            ExtractVkAuthFromClipboard(clip, out code, out deviceId, out state);
            if (string.IsNullOrEmpty(code))
                return;

            // Code plus device id form the fingerprint, so an unchanged clipboard is not processed
            // again on every poll.
            string fingerprint = code + "|" + deviceId;
            if (string.Equals(_lastEditorClipboardCode, fingerprint, StringComparison.Ordinal))
                return;

            // A code without device_id is not sent. The warning panel appears only once per
            // attempt, while polling continues.
            if (string.IsNullOrEmpty(deviceId))
            {
                if (!_vkEditorMissingDeviceIdWarned)
                {
                    _vkEditorMissingDeviceIdWarned = true;
                    Debug.LogWarning("[VK] В буфере есть code, но нет device_id. Скопируй FULL deep link/URL.");
                    ShowUpdatePanel("VK вход",
                        "Найден code, но нет device_id.\nСкопируй именно полный deep link/URL (кнопка «Скопировать deep link» на странице возврата VK).",
                        "",
                        "Ок",
                        "",
                        () => { if (noticePanel != null) noticePanel.SetActive(false); },
                        null
                    );
                }
                return;
            }

            string expectedState = PlayerPrefs.GetString(VkOAuthStateKey, "");
            // The state is compared only when one is stored. A mismatch is ignored silently, so a
            // stale link from an earlier attempt is skipped.
            if (!string.IsNullOrEmpty(expectedState) &&
                !string.Equals(expectedState, state, StringComparison.Ordinal))
            {
                Debug.LogWarning("[VK] Игнорируем code из буфера: state не совпадает с текущей VK-сессией.");
                return;
            }

            // These flags flip before the login starts, which stops Update from polling while the
            // server call runs.
            _lastEditorClipboardCode = fingerprint;
            _vkAwaitingEditorCode = false;
            _vkEditorLoginInProgress = true;
            Debug.Log("[VK] Code+device_id найдены в буфере (codeLen=" + code.Length + ", deviceIdLen=" + deviceId.Length + ")");

            var nm = noticeManager != null ? noticeManager : NoticeManager.Resolve();
            nm?.HideUpdatePanel();
            if (noticePanel != null) noticePanel.SetActive(false);

            StartCoroutine(LoginWithVkCodeFromEditorCoroutine(code, deviceId));
        }

        private IEnumerator LoginWithVkCodeFromEditorCoroutine(string code, string deviceId)
        {
            // Uses the verifier stored at sign-in start. Afterwards only the in-progress flag is
            // cleared; the awaiting flag stays false, so polling resumes only after a new VK
            // sign-in.
            string verifier = PlayerPrefs.GetString(VkPkceVerifierKey, "");
            yield return StartCoroutine(LoginWithVkOnServer(code, verifier, deviceId));
            _vkEditorLoginInProgress = false;
        }

        private void ExtractVkAuthFromClipboard(string raw, out string code, out string deviceId, out string state)
        {
            code = "";
            deviceId = "";
            state = "";
            if (string.IsNullOrEmpty(raw))
                return;

            // Three sources are tried, in rising priority: a raw text that itself starts with
            // vk2., then a label value that must start with vk2., then a code query parameter,
            // which overrides the label. For example, "Code: vk2.abc" yields a code but no device
            // id.
            string s = raw.Trim();
            const string codeLabel = "Code:";
            int p = s.IndexOf(codeLabel, StringComparison.OrdinalIgnoreCase);
            if (p >= 0)
            {
                string suffix = s.Substring(p + codeLabel.Length).Trim();
                int e = suffix.IndexOfAny(new[] { ' ', '\r', '\n', '\t' });
                string candidate = e > 0 ? suffix.Substring(0, e) : suffix;
                if (candidate.StartsWith("vk2.", StringComparison.OrdinalIgnoreCase))
                    code = candidate;
            }

            string queryCode = ExtractQueryParam(s, "code");
            if (!string.IsNullOrEmpty(queryCode)) code = queryCode;
            string did = ExtractQueryParam(s, "device_id");
            if (!string.IsNullOrEmpty(did)) deviceId = did;
            string cstate = ExtractQueryParam(s, "state");
            if (!string.IsNullOrEmpty(cstate)) state = cstate;

            if (string.IsNullOrEmpty(code) && s.StartsWith("vk2.", StringComparison.OrdinalIgnoreCase))
                code = s;
        }

        private string ExtractQueryParam(string text, string key)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key))
                return "";
            string marker = key + "=";
            // Finds the first case-insensitive occurrence of key=. The value runs to the next &,
            // whitespace or # and is then percent-decoded. For example, "?code=x%2By&state=s" with
            // key code gives "x+y".
            int p = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (p < 0) return "";
            string suffix = text.Substring(p + marker.Length);
            int e = suffix.IndexOfAny(new[] { '&', ' ', '\r', '\n', '\t', '#' });
            return Uri.UnescapeDataString(e > 0 ? suffix.Substring(0, e) : suffix);
        }

        public void HandleVkDeepLink(string url)
        {
            // Repeats are compared case-insensitively against the last accepted URL. Only URLs
            // with the app's VK callback prefix go further.
            if (string.IsNullOrEmpty(url) ||
                string.Equals(_lastVkDeepLinkHandled, url, StringComparison.OrdinalIgnoreCase))
                return;

            if (!url.StartsWith(VkAppCallbackUri, StringComparison.OrdinalIgnoreCase))
                return;

            // A deep link cancels the clipboard wait and closes its instruction panel, so the two
            // paths cannot both submit a code.
            if (_vkAwaitingEditorCode)
            {
                _vkAwaitingEditorCode = false;
                var nm = noticeManager != null ? noticeManager : NoticeManager.Resolve();
                nm?.HideUpdatePanel();
                if (noticePanel != null) noticePanel.SetActive(false);
            }

            // Once a session exists and the version was checked in this process, further VK links
            // are ignored.
            if (SessionManager.HasSession && versionCheckedThisSession)
            {
                Debug.Log("[VK] Повторный deep link при активной сессии — игнорируем");
                return;
            }

            // Recorded only after all checks pass, so a link rejected earlier can still be
            // processed later.
            _lastVkDeepLinkHandled = url;
            StartCoroutine(HandleVkCallbackCoroutine(url));
        }

        public void HandleRegisterDeepLink(string loginToken)
        {
            // Empty tokens are ignored. A repeat of the last token, compared ordinally, is dropped
            // so that only one auto-login request goes out.
            if (string.IsNullOrEmpty(loginToken)) return;
            if (string.Equals(_lastRegisterLtHandled, loginToken, StringComparison.Ordinal))
                return;
            _lastRegisterLtHandled = loginToken;
            StartCoroutine(RegisterAutoLoginCoroutine(loginToken));
        }

        private IEnumerator RegisterAutoLoginCoroutine(string loginToken)
        {
            SetInfoText("Вход после регистрации...");
            HideAuthPanels();

            WWWForm form = new WWWForm();
            // Sends the one-time login token and the device model. Success is recognised by the
            // literal substring in the response body.
            form.AddField("lt", loginToken);
            form.AddField("device_name", SystemInfo.deviceModel);

            using (UnityWebRequest www = UnityWebRequest.Post(RegisterAutoLoginUrl, form))
            {
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    string body = www.downloadHandler != null ? www.downloadHandler.text : "";
                    SetInfoText("Ошибка входа после регистрации");
                    ShowUpdatePanel("Регистрация", "Не удалось войти автоматически.\n" + www.error + "\n" + body,
                        "", "Ок", "",
                        () => { if (noticePanel != null) noticePanel.SetActive(false); FallbackToLoginPanel(); },
                        null
                    );
                    yield break;
                }

                string resp = www.downloadHandler.text;
                if (!resp.Contains("Login successful"))
                {
                    SetInfoText("Ошибка входа после регистрации");
                    ShowUpdatePanel("Регистрация", "Ссылка устарела или уже использована.\nВойди вручную в игре.",
                        "", "Ок", "",
                        () => { if (noticePanel != null) noticePanel.SetActive(false); FallbackToLoginPanel(); },
                        null
                    );
                    yield break;
                }

                int userId = 0;
                string token = "";
                // The body is split on colons: the second part must parse as the user id, and a
                // third part, if present, is the token. For example, "Login successful:42:abc"
                // gives user 42 and token abc. An empty token is saved as it is on this path.
                string[] parts = resp.Split(':');
                if (parts.Length > 1 && int.TryParse(parts[1], out userId))
                {
                    if (parts.Length > 2)
                        token = parts[2];

                    SessionManager.SaveSession(userId, token, "manual", "");
                    PlayerStatusManager.Instance?.HandleAccountChanged(userId);
                    SetInfoText("Аккаунт создан! Загрузка меню...");
                    yield return StartCoroutine(CheckBanCoroutine(userId));
                }
                else
                {
                    ShowUpdatePanel("Регистрация", "Не удалось прочитать данные сессии.",
                        "", "Ок", "",
                        () => { if (noticePanel != null) noticePanel.SetActive(false); FallbackToLoginPanel(); },
                        null
                    );
                }
            }
        }

        /// <summary>Android/Unity 2022: холодный старт иногда только Application.absoluteURL → deepLinkActivated не вызывается.</summary>
        private void OnDeepLinkActivated(string url)
        {
            // Only the VK handler is called here. Registration links reach HandleRegisterDeepLink
            // through its public entry point.
            if (string.IsNullOrEmpty(url))
                return;
            Debug.Log("[VK] deepLinkActivated: " + url);
            HandleVkDeepLink(url);
        }

        /// <summary>Обработка VK deep link: code + code_verifier передаются на сервер.</summary>
        private IEnumerator HandleVkCallbackCoroutine(string callbackUrl)
        {
            SetInfoText("Обработка VK токена...");
            Debug.Log("[VK] Обработка callback: " + callbackUrl);

            // Парсим параметры
            string fragment = "";
            int hashIndex = callbackUrl.IndexOf('#');
            if (hashIndex >= 0 && hashIndex + 1 < callbackUrl.Length)
                fragment = callbackUrl.Substring(hashIndex + 1);

            string query = "";
            int qIndex = callbackUrl.IndexOf('?');
            if (qIndex >= 0)
            {
                int qEnd = hashIndex > qIndex ? hashIndex : callbackUrl.Length;
                if (qEnd > qIndex + 1)
                    query = callbackUrl.Substring(qIndex + 1, qEnd - (qIndex + 1));
            }

            // The fragment is parsed only when the query produced no parameters.
            var qp = ParseQueryLike(query);
            if (qp.Count == 0 && !string.IsNullOrEmpty(fragment))
                qp = ParseQueryLike(fragment);

            Debug.Log($"[VK] Параметры: {string.Join(", ", qp.Keys)}");

            string authCode = qp.ContainsKey("code") ? qp["code"] : "";
            string deviceId = qp.ContainsKey("device_id") ? qp["device_id"] : "";
            string state = qp.ContainsKey("state") ? qp["state"] : "";
            string error = qp.ContainsKey("error") ? qp["error"] : "";
            string errorDesc = qp.ContainsKey("error_description") ? qp["error_description"] : "";

            // A returned error parameter wins over everything else, and its description is
            // appended when present.
            if (!string.IsNullOrEmpty(error))
            {
                string msg = "VK вернул ошибку: " + error;
                if (!string.IsNullOrEmpty(errorDesc)) msg += "\n" + errorDesc;
                Debug.LogError("[VK] " + msg);
                ShowUpdatePanel("VK ошибка", msg, "", "Ок", "", () => { if (noticePanel != null) noticePanel.SetActive(false); }, null);
                yield break;
            }

            // Проверяем state для безопасности
            string savedState = PlayerPrefs.GetString(VkOAuthStateKey, "");
            // The state check is skipped when none was stored, which matches the clipboard path. A
            // mismatch stops the login before any server call.
            if (!string.IsNullOrEmpty(savedState) && savedState != state)
            {
                Debug.LogError($"[VK] State mismatch: ожидали {savedState}, получили {state}");
                ShowUpdatePanel("VK вход", "Ошибка безопасности: state mismatch.", "", "Ок", "", () => { if (noticePanel != null) noticePanel.SetActive(false); }, null);
                yield break;
            }

            if (string.IsNullOrEmpty(authCode))
            {
                Debug.LogError("[VK] Code is missing in callback");
                ShowUpdatePanel("VK вход", "Не удалось получить code от VK.", "", "Ок", "", () => { if (noticePanel != null) noticePanel.SetActive(false); }, null);
                yield break;
            }

            Debug.Log("[VK] Callback ok: code=yes, device_id=" + (string.IsNullOrEmpty(deviceId) ? "no" : "yes"));

            // Отправляем code + code_verifier на сервер для обмена
            string codeVerifier = PlayerPrefs.GetString(VkPkceVerifierKey, "");
            // Unlike the clipboard path, device_id is optional here, and an empty value is simply
            // left out of the form.
            yield return StartCoroutine(LoginWithVkOnServer(authCode, codeVerifier, deviceId));
        }

        /// <summary>Отправка кода + code_verifier на сервер.</summary>
        private IEnumerator LoginWithVkOnServer(string authCode, string codeVerifier, string deviceId)
        {
            SetInfoText("Авторизация через VK на сервере...");

            // Null code or verifier values are sent as empty strings. device_id is added only when
            // it is present.
            WWWForm form = new WWWForm();
            form.AddField("code", authCode ?? "");
            form.AddField("code_verifier", codeVerifier ?? "");
            if (!string.IsNullOrEmpty(deviceId))
                form.AddField("device_id", deviceId);
            form.AddField("grant_type", "authorization_code");
            form.AddField("client_id", vkClientId);
            form.AddField("redirect_uri", VkOAuthRedirectUri);
            form.AddField("device_name", SystemInfo.deviceModel);

            Debug.Log($"[VK] Отправляем code/code_verifier на сервер (codeLen={authCode?.Length ?? 0}, verifierLen={codeVerifier?.Length ?? 0}, hasDeviceId={!string.IsNullOrEmpty(deviceId)})");

            using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/TS/vk_login.php", form))
            {
                yield return www.SendWebRequest();

                // Every outcome that finishes deletes the stored verifier and state, so a later
                // callback cannot reuse them with a spent code.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    string body = www.downloadHandler != null ? www.downloadHandler.text : "";
                    long code = www.responseCode;
                    Debug.LogError($"[VK] Ошибка сети: {www.error}, HTTP={code}, body={body}");
                    string msg = "Ошибка сети: " + www.error;
                    if (!string.IsNullOrEmpty(body))
                        msg += "\nОтвет сервера: " + body;
                    ShowUpdatePanel("VK вход", msg, "", "Ок", "", () => { if (noticePanel != null) noticePanel.SetActive(false); }, null);
                    PlayerPrefs.DeleteKey(VkPkceVerifierKey);
                    PlayerPrefs.DeleteKey(VkOAuthStateKey);
                    PlayerPrefs.Save();
                    yield break;
                }

                string resp = www.downloadHandler.text;
                Debug.Log("[VK] Ответ сервера получен (len=" + resp.Length + ")");

                if (!resp.Contains("Login successful"))
                {
                    ShowUpdatePanel("VK вход", "Ошибка сервера: " + resp, "", "Ок", "", () => { if (noticePanel != null) noticePanel.SetActive(false); }, null);
                    PlayerPrefs.DeleteKey(VkPkceVerifierKey);
                    PlayerPrefs.DeleteKey(VkOAuthStateKey);
                    PlayerPrefs.Save();
                    yield break;
                }

                int userId = 0;
                string token = "";
                // Same response format as registration, except that an empty token is rejected
                // here before any session is saved.
                string[] parts = resp.Split(':');
                if (parts.Length > 1 && int.TryParse(parts[1], out userId))
                {
                    if (parts.Length > 2)
                        token = parts[2];
                    if (string.IsNullOrEmpty(token))
                    {
                        Debug.LogError("[VK] Сервер не вернул session token: " + resp);
                        ShowUpdatePanel("VK вход", "Сервер не выдал токен сессии. Попробуйте ещё раз.", "", "Ок", "",
                            () => { if (noticePanel != null) noticePanel.SetActive(false); ShowSignInView(); }, null);
                        PlayerPrefs.DeleteKey(VkPkceVerifierKey);
                        PlayerPrefs.DeleteKey(VkOAuthStateKey);
                        PlayerPrefs.Save();
                        yield break;
                    }

                    // The session is saved as a VK login and the account change is announced
                    // before the auth keys are removed and the ban check runs.
                    SessionManager.SaveSession(userId, token, "vk", "");
                    PlayerStatusManager.Instance?.HandleAccountChanged(userId);
                    HideAuthPanels();
                    SetInfoText("VK вход выполнен. Загрузка...");
                    PlayerPrefs.DeleteKey(VkPkceVerifierKey);
                    PlayerPrefs.DeleteKey(VkOAuthStateKey);
                    PlayerPrefs.Save();
                    yield return StartCoroutine(CheckBanCoroutine(userId));
                }
                else
                {
                    Debug.LogError("[VK] Не удалось прочитать userId из ответа: " + resp);
                    ShowUpdatePanel("VK вход", "Не удалось прочитать userId из ответа сервера.", "", "Ок", "", () => { if (noticePanel != null) noticePanel.SetActive(false); }, null);
                    PlayerPrefs.DeleteKey(VkPkceVerifierKey);
                    PlayerPrefs.DeleteKey(VkOAuthStateKey);
                    PlayerPrefs.Save();
                }
            }
        }

        /// <summary>Парсит URL-подобную строку (query или fragment) в словарь.</summary>
        private Dictionary<string, string> ParseQueryLike(string s)
        {
            // Keys are case-insensitive. Empty parts, parts without = and empty keys are skipped,
            // and a repeated key keeps its last value. For example, "code=a&&=b&code=c" gives
            // code=c.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(s))
                return dict;

            string[] parts = s.Split('&');
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;
                int idx = part.IndexOf('=');
                if (idx <= 0) continue;
                string key = Uri.UnescapeDataString(part.Substring(0, idx));
                string val = Uri.UnescapeDataString(part.Substring(idx + 1));
                dict[key] = val;
            }
            return dict;
        }

        /// <summary>Генерирует случайный code_verifier (43-128 символов, A-Z, a-z, 0-9, '-', '.', '_', '~').</summary>
        private string GeneratePkceCodeVerifier()
        {
            // 32 random bytes make 44 Base64 characters ending in one =. Trimming it and swapping
            // + and / gives a 43-character base64url string.
            byte[] randomBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // Преобразуем в base64url без padding
            string verifier = Convert.ToBase64String(randomBytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
            return verifier;
        }

        /// <summary>Генерирует code_challenge из verifier (SHA256 + base64url).</summary>
        private string GeneratePkceCodeChallenge(string codeVerifier)
        {
            // SHA-256 of the UTF-8 verifier gives 32 bytes, encoded the same way to 43 base64url
            // characters. This matches the S256 method named in the authorize URL.
            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(codeVerifier);
                byte[] hashBytes = sha256.ComputeHash(bytes);
                string challenge = Convert.ToBase64String(hashBytes)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
                return challenge;
            }
        }

        private IEnumerator LoginWithGoogleOnServer(string serverAuthCode)
        {
            // Posts the server auth code and device model. A successful response is parsed like
            // the other logins, and the session is saved as a Google login.
            WWWForm form = new WWWForm();
            form.AddField("authCode", serverAuthCode);
            form.AddField("device_name", SystemInfo.deviceModel);

            using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/TS/google_login_new.php", form))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    var response = www.downloadHandler.text;
                    if (response.Contains("Login successful"))
                    {
                        int playerId = 0;
                        string token = "";
                        string[] parts = response.Split(':');
                        if (parts.Length > 1 && int.TryParse(parts[1], out playerId))
                        {
                            if (parts.Length > 2)
                                token = parts[2];
                            SessionManager.SaveSession(playerId, token, "google", "");
                            PlayerStatusManager.Instance?.HandleAccountChanged(playerId);
                            HideAuthPanels();
                            SetInfoText("Вход выполнен. Загрузка...");
                            yield return StartCoroutine(CheckBanCoroutine(playerId));
                        }
                        else
                        {
                            // Every failure branch offers two buttons, and both fall back to the
                            // login panel.
                            string serverText = (www.downloadHandler != null) ? www.downloadHandler.text : "Нет ответа от сервера";
                            string detailedError = $"HTTP Error: {www.error}\nResponse Code: {(int)www.responseCode}\nServer Response:\n{serverText}";

                            ShowUpdatePanel(
                                "Ошибка авторизации",
                                detailedError,
                                "",
                                "Повторить",
                                "Другой аккаунт",
                                () => { FallbackToLoginPanel(); },
                                () => { FallbackToLoginPanel(); }
                            );
                        }
                    }
                    else
                    {
                        ShowUpdatePanel(
                            "Ошибка авторизации",
                            "Ошибка авторизации: " + response,
                            "",
                            "Повторить",
                            "Другой аккаунт",
                            () => { FallbackToLoginPanel(); },
                            () => { FallbackToLoginPanel(); }
                        );
                    }
                }
                else
                {
                    string respText = (www.downloadHandler != null) ? www.downloadHandler.text : "";
                    string serverError = (!string.IsNullOrEmpty(respText)) ? respText : www.error;
                    ShowUpdatePanel(
                        "Ошибка авторизации",
                        "Ошибка входа: " + serverError,
                        "",
                        "Повторить",
                        "Другой аккаунт",
                        () => { FallbackToLoginPanel(); },
                        () => { FallbackToLoginPanel(); }
                    );
                }
            }
        }

        private IEnumerator SmoothProgressBar()
        {
            // The target field is read again on every frame, so a SetProgress call during the
            // animation redirects it. The loop stops within 0.001 of the target, snaps to it and
            // clears the handle so a new run can start. It uses scaled delta time.
            while (prog_slider != null && Mathf.Abs(prog_slider.value - targetProgress) > 0.001f)
            {
                prog_slider.value = Mathf.Lerp(prog_slider.value, targetProgress, Time.deltaTime * progressSmoothSpeed);
                yield return null;
            }
            if (prog_slider != null)
                prog_slider.value = targetProgress;
            _smoothProgressBarCoroutine = null;
        }

        private float targetProgress;

        private Coroutine _smoothProgressBarCoroutine;

        /// <summary>
        /// JsonUtility maps fields by name, so these names must match the keys in the version JSON.
        /// </summary>
        [Serializable]
        private class VersionConfig
        {
            public string latest;
            public string[] allowed;
            public string[] outdated;
            public MaintenanceConfig maintenance;
        }

        [Serializable]
        private class MaintenanceConfig
        {
            public bool enabled;
            public string header;
            public string message;
            public string footer;
            public bool canPlay;
        }

        [Serializable]
        private class BanResponse
        {
            /// <summary>
            /// ShowBanPanel reads 1 as permanent and 2 as time-limited, and FormatBanDuration reads
            /// ban_duration in minutes.
            /// </summary>
            public int is_banned;
            public string ban_date;
            public string reason;
            public int ban_duration;
        }

        private void SetProgress(float val, int multiplie = 1)
        {
            // The label updates immediately while the slider animates toward the value. A new
            // animation starts only when none is running and the gap exceeds 0.001.
            targetProgress = val;
            if (prog_slider != null && _smoothProgressBarCoroutine == null && Mathf.Abs(prog_slider.value - targetProgress) > 0.001f)
            {
                _smoothProgressBarCoroutine = StartCoroutine(SmoothProgressBar());
            }
            // The multiplier scales only the label, not the slider target. For example,
            // SetProgress(0.85) shows "85.0 %". The invariant culture keeps a dot as the decimal
            // separator.
            float percent = val * multiplie * 100f;
            prog_txt.text = percent.ToString("F1", CultureInfo.InvariantCulture) + " %";
        }

        private void ShowUpdatePanel(string header, string main, string versionInfo, string acceptText, string cancelText, Action onAccept, Action onCancel)
        {
            // Falls back to NoticeManager.Resolve when no manager is assigned. Without one, the
            // accept action runs at once, so flows waiting on a close flag go on without the
            // player.
            var nm = noticeManager != null ? noticeManager : NoticeManager.Resolve();
            if (nm != null)
                nm.ShowUpdatePanel(header, main, versionInfo, acceptText, cancelText, true, onAccept, onCancel);
            else
            {
                Debug.LogWarning("NoticeManager is not assigned!");
                onAccept?.Invoke();
            }
        }

        private void SetInfoText(string value)
        {
            // Text goes through GameLocalization, and a missing label is skipped.
            if (info_txt != null)
                GameLocalization.SetLocalizedText(info_txt, value);
        }

        public void Exit()
        {
            // Accept quits the application. Cancel only hides the notice panel.
            ShowUpdatePanel(
                "Закрытие игры",
                "Вы точно хотите выйти?\nВы действительно хотите закрыть приложение?",
                "",
                "Да, выйти",
                "Нет, остаться",
                () => { Application.Quit(); },
                () => { if (noticePanel != null) noticePanel.SetActive(false); }
            );
        }

        private void Next()
        {
            SetInfoText("Подключение к серверу...");
            SetProgress(0f);

            // The callback string is parsed as JSON in both cases: code and message on failure,
            // state on success. Retry calls this method again.
            ServiceManager.get.UdpGameTransport.StartServer("wss://vps.game.example:8888", (b, arg) =>
            {
                JObject jsonResponse = JObject.Parse(arg);

                if (!b)
                {
                    ShowUpdatePanel(
                        "Ошибка подключения",
                        $"Код ошибки: {jsonResponse["code"]}\nСообщение: {jsonResponse["message"]}",
                        "",
                        "Повторить попытку",
                        "Выйти из игры",
                        () => { Next(); },
                        () => { Exit(); }
                    );
                    return;
                }
                SetInfoText("Готово, статус: " + jsonResponse["state"]);
                SetProgress(100f);
                GetAuth();
            });
        }

        private void GetAuth()
        {
            SetInfoText("Получение данных авторизации...");
            SetProgress(0f);

            // Any non-null result from the local file lookup ends here. Otherwise the sign-in view
            // is requested, which shows only after unlock.
            if (Assist.GetLocalFileTxt("auth.data", "cfg") != null)
            {
                SetInfoText("Готово, продолжаем...");
                SetProgress(100f);
                return;
            }

            SetInfoText("Файл не найден, требуется авторизация.");
            SetProgress(0f);

            ShowSignInView();
        }

        public async void Main()
        {
            SetInfoText("Проверка наличия интернет соединения... ");

            // Polls the request once per Task.Yield until it finishes, updating the label and
            // progress each time, and the finally block disposes it.
            UnityWebRequest unityWebRequest = UnityWebRequest.Get("https://game.example/");

            try
            {
                unityWebRequest.SendWebRequest();

                while (!unityWebRequest.isDone)
                {
                    SetInfoText("Проверка соединения...");
                    SetProgress(unityWebRequest.downloadProgress, 100);
                    await Task.Yield();
                }

                SetInfoText("Готово, статус: " + unityWebRequest.result);
                SetProgress(100f);

                // Success goes on to the fixed-version comparison. Failure shows a panel only when
                // the device reports no network; any other failure goes straight to Next.
                if (unityWebRequest.result == UnityWebRequest.Result.Success)
                {
                    CheckVersion("0.4.4");
                }
                else
                {
                    if (Application.internetReachability == NetworkReachability.NotReachable)
                    {
                        SetInfoText("Нет подключения к интернету!");
                        SetProgress(0f);
                        ShowUpdatePanel(
                            "Ошибка подключения",
                            "Проверьте подключение к интернету!\nСтатус: " + unityWebRequest.result,
                            "",
                            "Ок",
                            "Закрыть",
                            () => { noticePanel.SetActive(false); },
                            () => { noticePanel.SetActive(false); }
                        );
                    }
                    else
                    {
                        Next();
                    }
                }
            }
            finally
            {
                unityWebRequest?.Dispose();
            }
        }

        //  Проверка версии игры с сервером
        private void CheckVersion(string serverVersion)
        {
            // Any mismatch shows an optional update panel whose continue button calls Next. Equal
            // versions call Next directly.
            string myVersion = Application.version;
            if (serverVersion != myVersion)
            {
                string msg = $"Локальный клиент вашего устройства устарел!\nРекомендуется обновить локальный клиент до последней версии для обеспечения совместимости и более комфортной игры.\n\nВаша версия - {myVersion}, версия сервера - {serverVersion}.";
                ShowUpdatePanel(
                    "Доступно обновление",
                    msg,
                    "",
                    "Обновить",
                    "Продолжить",
                    () => { Application.OpenURL(GetUpdateStoreUrl()); },
                    () => { Next(); }
                );
                return;
            }
            Next();
        }

        public void OpenMainContPanel()
        {
            // Same as OpenOldPanel, including the deferral before unlock.
            OpenOldPanel();
        }

        public void CloseMainContPanel()
        {
            // Same as CloseAuthWizard.
            CloseAuthWizard();
        }
        
        public void LogoutUserFix()
        {
            // Local data and the session are cleared first, then the ShowLogin flag is saved so
            // the next Start reads it, and only then does the reload begin.
            AccountSessionReset.ClearAllLocalUserData();
            SessionManager.ClearSession();
            PlayerPrefs.SetInt("ShowLogin", 1);
            PlayerPrefs.Save();
            GameRestarter.ReloadToLoadingAfterLogout();
        }

        public void ApplyLogoPosition()
        {
            if (logoTransform == null)
                return;

            // Looks up the exact pair of current ids. With no match the logo keeps whatever
            // position and scale it already has.
            LogoPositionConfig config = logoPositions.Find(x => x.backgroundId == currentBackgroundId &&
                                                                 x.overlayId == currentOverlayId);

            if (config != null)
            {
                logoTransform.anchoredPosition = config.position;
                logoTransform.localScale = config.scale;
                Debug.Log($"[LOGO] 📍 Position applied: BG={currentBackgroundId}, Overlay={currentOverlayId}, Pos={config.position}");
            }
            else
            {
                Debug.Log($"[LOGO] ℹ️ No config for BG={currentBackgroundId}, Overlay={currentOverlayId} - using default position");
            }
        }

        public void SaveCurrentLogoPosition()
        {
            if (logoTransform == null)
            {
                Debug.LogError("[LOGO] 🚫 Logo Transform не назначен!");
                return;
            }

            // Saving needs a chosen legacy background. An existing entry for the same id pair is
            // removed first, so there is at most one entry per pair.
            if (currentBackgroundId < 0)
            {
                Debug.LogWarning("[LOGO] ⚠️ Сначала выберите фон! Вызовите DisplayRandomBackgroundSprite()");
                return;
            }

            logoPositions.RemoveAll(x => x.backgroundId == currentBackgroundId &&
                                         x.overlayId == currentOverlayId);

            LogoPositionConfig newConfig = new LogoPositionConfig(currentBackgroundId, currentOverlayId, logoTransform.anchoredPosition);
            newConfig.scale = logoTransform.localScale;
            logoPositions.Add(newConfig);

            Debug.Log($"[LOGO] ✅ Позиция сохранена: BG={currentBackgroundId}, Overlay={currentOverlayId}, Pos={logoTransform.anchoredPosition}, Scale={logoTransform.localScale}");
        }

        public void PrintCurrentLogoConfig()
        {
            // Logs the current id pair, then every stored entry with its position and scale.
            Debug.Log($"[LOGO] 📋 Current Config: BG={currentBackgroundId}, Overlay={currentOverlayId}");
            Debug.Log($"[LOGO] Total configs saved: {logoPositions.Count}");
            foreach (var config in logoPositions)
            {
                Debug.Log($"  • BG={config.backgroundId}, Overlay={config.overlayId}: Pos={config.position}, Scale={config.scale}");
            }
        }

        private void InitializeLoadingAnimation()
        {
            // Both images must be assigned, and low-memory devices skip the animation entirely.
            if (loadingAnimImage1 == null || loadingAnimImage2 == null)
                return;

            if (UseLightweightLoadingAnimation())
                return;

            _loadingLineForImage1 = GetOrCreateLoadingLine(loadingAnimImage1);
            _loadingLineForImage2 = GetOrCreateLoadingLine(loadingAnimImage2);
            StartCoroutine(LoopLoadingAnimation());
        }

        private static GameObject GetOrCreateLoadingLine(Image targetImage)
        {
            if (targetImage == null)
                return null;

            // An existing child named LoadingLine is reused and hidden. A new one gets a
            // RectTransform and an Image that does not catch raycasts, so it never blocks clicks.
            Transform existing = targetImage.transform.Find("LoadingLine");
            if (existing != null)
            {
                existing.gameObject.SetActive(false);
                return existing.gameObject;
            }

            GameObject lightLine = new GameObject("LoadingLine");
            lightLine.transform.SetParent(targetImage.transform, false);
            lightLine.AddComponent<RectTransform>();
            Image lineImage = lightLine.AddComponent<Image>();
            lineImage.raycastTarget = false;
            lightLine.SetActive(false);
            return lightLine;
        }

        private IEnumerator LoopLoadingAnimation()
        {
            while (true)
            {
                // Loops until the coroutines stop: a 1.2 s pass over the first image, the
                // configured pause, then a 1.2 s pass over the second, with no pause before the
                // next round.
                yield return StartCoroutine(PlayLoadingLineAnimation(loadingAnimImage1, _loadingLineForImage1, 1.2f));
                yield return new WaitForSeconds(Mathf.Max(0f, loadingLinePauseBetweenImages));
                yield return StartCoroutine(PlayLoadingLineAnimation(loadingAnimImage2, _loadingLineForImage2, 1.2f));
            }
        }

        private IEnumerator PlayLoadingLineAnimation(Image targetImage, GameObject lineObj, float duration)
        {
            // Exits quietly when the image, the line or any required component is missing.
            if (targetImage == null || lineObj == null)
                yield break;

            RectTransform containerRect = targetImage.GetComponent<RectTransform>();
            RectTransform lineRect = lineObj.GetComponent<RectTransform>();
            Image lineImage = lineObj.GetComponent<Image>();

            if (containerRect == null || lineRect == null || lineImage == null)
                yield break;

            // Setup полоски: используем спрайт (для Mask) или материал (direct shader)
            if (loadingLineSprite != null)
            {
                // An assigned sprite takes priority. Otherwise the gradient material is loaded
                // once from Resources and cached in the field.
                lineImage.sprite = loadingLineSprite;
                lineImage.type = Image.Type.Simple;
                lineImage.preserveAspect = false;
            }
            else
            {
                // Fallback: используем градиентный шейдер напрямую
                if (loadingLineMaterial == null)
                    loadingLineMaterial = Resources.Load<Material>("LoadingLineGradient");

                if (loadingLineMaterial != null)
                    lineImage.material = loadingLineMaterial;
            }

            // Размер полоски: используем контейнер с запасом
            Vector2 containerSize = containerRect.sizeDelta;
            // The line is the container diagonal times 1.7. For a 400×100 container the diagonal
            // is about 412, giving a line about 701 long. Thickness falls back to 64 when the
            // configured value is not positive.
            float thickness = loadingLineThickness > 0f ? loadingLineThickness : 64f;
            float lineLength = Mathf.Sqrt(containerSize.x * containerSize.x + containerSize.y * containerSize.y) * 1.7f;
            lineRect.sizeDelta = new Vector2(thickness, lineLength);
            
            // Движение слева снизу -> справа вверх чтобы охватить весь image
            float angleRad = loadingLineAngle * Mathf.Deg2Rad;
            // The line travels across 70% of the container. With angle 0 and width 400 it moves
            // from x = -280 to x = 280, and the y offsets are zero.
            float travelX = containerSize.x * 0.7f;
            float travelY = containerSize.y * 0.7f;
            
            // Начало: левый нижний угол
            Vector2 start = new Vector2(-travelX * Mathf.Cos(angleRad), travelY * Mathf.Sin(angleRad));
            
            // Конец: правый верхний угол
            Vector2 end = new Vector2(travelX * Mathf.Cos(angleRad), -travelY * Mathf.Sin(angleRad));
            
            // Shown only for the duration of the pass and hidden again afterwards.
            lineObj.SetActive(true);
            float elapsedTime = 0f;

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                float t = elapsedTime / duration;

                // Движение слева снизу -> справа вверх
                lineRect.anchoredPosition = Vector2.Lerp(start, end, t);
                
                // The rotation is set every frame to the negative configured angle.
                lineRect.rotation = Quaternion.Euler(0f, 0f, -loadingLineAngle);
                
                // Плавное появление и исчезновение
                float alpha = Mathf.Sin(t * Mathf.PI) * 0.95f;
                // Alpha follows a sine over the pass: 0 at both ends and 0.95 at the midpoint.
                lineImage.color = new Color(1f, 1f, 1f, alpha);

                yield return null;
            }

            lineObj.SetActive(false);
        }

        public void StartLoadingAnimation()
        {
            // StopAllCoroutines ends every coroutine on this component, including the loading
            // flow, ban check and preloads, not only the animation.
            StopAllCoroutines();
            if (loadingAnimImage1 != null && loadingAnimImage2 != null)
                StartCoroutine(LoopLoadingAnimation());
        }

        public void StartLoadingAnimationForImage(Image targetImage, float duration)
        {
            // A single pass over one image, reusing or creating its line.
            if (targetImage == null) return;
            
            GameObject lineObj = GetOrCreateLoadingLine(targetImage);

            StartCoroutine(PlayLoadingLineAnimation(targetImage, lineObj, duration));
        }

        [Tooltip("Спрайт для градиентной полоски (используется с Mask)")]
        public Sprite loadingLineSprite;
        [Tooltip("Толщина полоски (пиксели)")]
        public float loadingLineThickness = 64f;
        [Tooltip("Угол движения полоски (градусы, 0=горизонтально, 90=вертикально, 45=диагональ)")]
        public float loadingLineAngle = 0f;
        [Tooltip("Пауза между проходом полоски по первым и вторым изображением (секунды)")]
        public float loadingLinePauseBetweenImages = 1.0f;
        /// <summary>
        /// Loaded lazily from Resources the first time no sprite is set, then reused.
        /// </summary>
        private Material loadingLineMaterial;
        private GameObject _loadingLineForImage1;
        private GameObject _loadingLineForImage2;
        private bool isBanned = false;
        /// <summary>
        /// Static and -1 until the first legacy pick in play mode. Together with the count below,
        /// it keeps one background per process.
        /// </summary>
        private static int processBackgroundIndex = -1;
        private static int processBackgroundCount = -1;

        private int lastBackgroundIndex = -1;
        /// <summary>
        /// Static guard for BeginMainMenuPreload, cleared by ResetForNewLoadingScene.
        /// </summary>
        private static bool mainMenuPreloadStarted;

        /// <summary>
        /// The last clipboard code and device id pair that was sent, as code|deviceId. It is reset
        /// at each new VK sign-in.
        /// </summary>
        private string _lastEditorClipboardCode = "";

        /// <summary>Список предустановленных FPS для быстрого переключения.</summary>
        private static readonly int[] LoadingAvailableFps = { 30, 60, 90, 120, 144, 165, 240 };
    }
}
