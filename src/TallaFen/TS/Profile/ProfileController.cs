/*
 * Runs the menu's profile tab, which shows either the signed-in player's own profile or another
 * player's profile opened from chat. Own data comes from session state, ProfileManager, Menu and
 * RankManager plus several web requests. A friend's data comes from one authenticated
 * friend-profile request, with a clan lookup as fallback. Each async loader rechecks visibility,
 * the viewed friend id and a load serial after every await, so late replies for an earlier target
 * are dropped. Stats and per-weapon rows are held behind dirty flags and re-rendered when the
 * panel is next shown. Weapon rows are pooled, and all melee weapons merge into one knife row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;

namespace TallaFen.TS.Profile
{
    /// <summary>
    /// Inspector references may be left null; nearly every write checks for null and skips that
    /// widget. The own view is the default (viewingFriendId -1), and PrepareFriendView /
    /// ClearFriendView switch targets before the tab loads.
    /// </summary>
    public class ProfileController : MonoBehaviour
    {
        [Tooltip("CanvasGroup на UI профиля: alpha 0 + blocksRaycasts off когда панель закрыта")]
        public CanvasGroup contentCanvasGroup;
        [Tooltip("Панель для слайд-анимации в Menu — внутренний дочерний RectTransform, не Canvas-обёртка.")]
        public RectTransform slidePanel;

        /// <summary>
        /// Generation counter bumped by PrepareFriendView and ClearFriendView. Loaders copy it when
        /// they start and discard their result if it has changed. For example, an own-avatar
        /// download started at serial 3 is ignored once a tap on a chat nick raises the serial to
        /// 4.
        /// </summary>
        private int profileLoadSerial = 0;
        
        [Tooltip("Объект с кнопками редактирования (аватар, фон и т.д.) — выключается при просмотре чужого профиля")]
        public GameObject ownProfileOnlyContent;
        public Text gameTimeText;
        public Text killsText;
        public Text deathsText;
        public Text kdRatioText;
        public Text shotsText;
        public Text hitsText;
        public Text accuracyText;
        public Text headshotKillsText;
        public Text headshotAccuracyText;
        public Text assistsText;
        
        /// <summary>
        /// Fill amounts are set to each side's share of kills plus deaths, so the two rings
        /// together fill the whole circle.
        /// </summary>
        public UnityEngine.UI.Image killsRadialImage;
        public UnityEngine.UI.Image deathsRadialImage;
        /// <summary>
        /// Receives the player's own stats background texture; DisplayFriendProfileAsync blanks it
        /// and makes it transparent while a friend is shown.
        /// </summary>
        public RawImage playerStatsBackgroundImage;

        /// <summary>
        /// If left unassigned, this container is found by name under this object, and the row
        /// template is taken from its "WeaponStatistic" child (see ResolveWeaponStatsUi).
        /// </summary>
        public Transform weaponStatsView;
        public GameObject weaponStatisticPrefab;
        
        public Image playerProfileAvatarImage;
        public Text playerProfileNicknameText;
        public Text playerProfileIdText;
        public Image mediaBadgeImage;
        public Button mediaBadgeButton;

        public Image rankAvatarImage;
        public Image rankIconBackground;
        public Image rankGradientImage; // Bottom background layer
        public Text rankText;
        
        public Image levelAvatarImage;
        public Text playerLevelText;
        public Text levelPointsText;
        public Slider levelSlider;
        
        public Button selectAvatarButton; // Кнопка выбора аватара
        public Image selectAvatarImage; // Изображение аватара в селекторе
        
        public RawImage clanAvatarImage; // Аватар клана в профиле
        public Text clanTagDisplayText; // Отображение клан-тега
        public Text clanNameDisplayText; // Отображение имени клана
        public Text clanRoleNameText; // Текст с ролью в клане
        public GameObject clanInfoView; // Объект с информацией о клане
        public GameObject noClanText; // Текст "Не в клане"
        
        // Watching friend profile
        private int viewingFriendId = -1; // -1 = смотрим свой профиль, >0 = смотрим профиль друга
        private string viewingFriendNickname = "";
        /// <summary>
        /// Id of the user whose media badge is currently shown. SetMediaBadge ignores calls for any
        /// other id, and a value of -1 or lower makes a badge click do nothing.
        /// </summary>
        private int displayedMediaUserId = -1;
        
        // Свойство для проверки, смотрим ли мы чужой профиль
        public bool IsViewingFriend => viewingFriendId > 0;
        
        // Возвращает ID профиля, который сейчас открыт (свой или друга)
        public int ViewingFriendId => viewingFriendId;
        
        /// <summary>
        /// Base address for the PHP endpoints used for own stats and the friend clan fallback; the
        /// friend-profile and background requests build their addresses from a separate fixed host.
        /// </summary>
        private string serverUrl = "https://game.example/TS/";
        
        // Кэш: какая ссылка аватарки клана уже загружена. Не грузим одно и то же повторно при пробуждении Menu.
        private string _loadedOwnClanAvatarUrl = "";
        /// <summary>
        /// Channel link passed to NoticeManager when the media badge is clicked; it is cleared on
        /// every switch between own and friend views, so one person's link never carries over to
        /// another profile.
        /// </summary>
        private string _mediaChannelUrl = "";

        /// <summary>
        /// Last formatted own playtime. It is replayed into gameTimeText when the panel becomes
        /// visible and when leaving a friend view, because a friend's hours overwrite the same
        /// label.
        /// </summary>
        private string _lastGameTimeText;

        /// <summary>
        /// Панель профиля в Menu — дочерний RectTransform (TabPanel), не корень Canvas «ProfileContent».
        /// Иначе слайд двигает обёртку и ломает layout (пустое окно).
        /// </summary>
        public GameObject SlidePanelObject
        {
            // Fallback chain: the inspector slidePanel first, then the first child if it has a
            // RectTransform, and finally this object itself when it has no usable children.
            get
            {
                if (slidePanel != null)
                    return slidePanel.gameObject;

                if (transform.childCount > 0)
                {
                    var first = transform.GetChild(0).GetComponent<RectTransform>();
                    if (first != null)
                        return first.gameObject;
                }

                return gameObject;
            }
        }

        /// <summary>
        /// Resolves missing references before any data arrives. The panel then starts hidden, and
        /// the badge click handler is registered exactly once here.
        /// </summary>
        private void Awake()
        {
            // Without an assigned CanvasGroup, the one on this object is used; if none exists,
            // SetContentVisible only tracks the flag.
            if (contentCanvasGroup == null)
                contentCanvasGroup = GetComponent<CanvasGroup>();

            if (slidePanel == null && transform.childCount > 0)
                slidePanel = transform.GetChild(0).GetComponent<RectTransform>();

            // Starts hidden, so every render path defers through dirty flags until the menu
            // actually shows the tab.
            SetContentVisible(false);
            // Binds the authored weapon rows now, so the first RenderWeaponStats reuses them
            // instead of instantiating clones.
            ResolveWeaponStatsUi();

            // The badge button may be omitted in the inspector when the badge image itself carries
            // a Button.
            if (mediaBadgeButton == null && mediaBadgeImage != null)
                mediaBadgeButton = mediaBadgeImage.GetComponent<Button>();
            if (mediaBadgeButton != null)
                mediaBadgeButton.onClick.AddListener(OnMediaBadgeClicked);
        }

        /// <summary>
        /// Unity cannot start a coroutine on an inactive GameObject, so while this panel is
        /// inactive, loads are hosted on Menu.Instance instead. If Menu is missing, this object is
        /// still used as the host.
        /// </summary>
        private MonoBehaviour CoroutineHost =>
            isActiveAndEnabled && gameObject.activeInHierarchy
                ? this
                : (Menu.Instance != null ? (MonoBehaviour)Menu.Instance : this);

        private Coroutine StartProfileCoroutine(IEnumerator routine) => CoroutineHost.StartCoroutine(routine);

        /// <summary>
        /// Hides the panel through CanvasGroup alpha, interactable and raycast blocking rather than
        /// SetActive, so the GameObject stays active and coroutines hosted on it keep running.
        /// </summary>
        public void SetContentVisible(bool visible)
        {
            _contentVisible = visible;
            if (contentCanvasGroup != null)
            {
                contentCanvasGroup.alpha = visible ? 1f : 0f;
                contentCanvasGroup.interactable = visible;
                contentCanvasGroup.blocksRaycasts = visible;
            }
            // On show, any values that arrived while hidden are flushed by ApplyCachedUi, then the
            // weapon list is scrolled back to its start.
            if (visible)
            {
                ApplyCachedUi();
                ResetWeaponStatsScrollToStart();
            }
        }

        /// <summary>
        /// Открывает лист боев слева, не дожидаясь ротации оставшихся строк.
        /// </summary>
        public void ResetWeaponStatsScrollToStart()
        {
            if (weaponStatsView == null) return;

            var scrollRect = weaponStatsView.GetComponentInParent<ScrollRect>();
            if (scrollRect == null) return;

            // Layout is rebuilt first so that the normalized positions below apply to the
            // content's current size after rows were activated or hidden.
            Canvas.ForceUpdateCanvases();
            if (scrollRect.content != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);

            scrollRect.StopMovement();
            // A horizontal position of 0 is the leftmost edge and a vertical position of 1 is the
            // top, so either scroll orientation opens at the first row.
            if (scrollRect.horizontal)
                scrollRect.horizontalNormalizedPosition = 0f;
            if (scrollRect.vertical)
                scrollRect.verticalNormalizedPosition = 1f;
        }

        private bool _contentVisible;
        /// <summary>
        /// Set whenever own stats change, or when a background load finishes while the panel is
        /// hidden; RenderPlayerStats clears it.
        /// </summary>
        private bool _statsUiDirty;
        private bool weaponStatsUiInitialized;
        /// <summary>
        /// Set by ApplyWeaponStats and ClearFriendView; cleared only at the end of a full
        /// RenderWeaponStats pass.
        /// </summary>
        private bool weaponStatsUiDirty;
        /// <summary>
        /// Preferred index into AllGameWeapons for the merged knife row. It is used when that slot
        /// holds a melee weapon, and it also serves as the last fallback in
        /// ResolveCanonicalKnifeId.
        /// </summary>
        private const int DefaultKnifeWeaponId = 19;
        // Stats, preserved separately from own/friend views.
        private int kills = 0;
        private int deaths = 0;
        private int totalShots = 0;
        private int totalHits = 0;
        private float accuracy = 0f;
        private int headshotKills = 0;
        private float headshotAccuracy = 0f;
        private int assists = 0;

        /// <summary>
        /// Requires both the logical flag and an active hierarchy. Every render path checks this,
        /// so writes to a hidden panel are deferred through the dirty flags.
        /// </summary>
        private bool IsContentVisible => _contentVisible && gameObject.activeInHierarchy;

        /// <summary>
        /// Re-renders only the parts marked dirty. The cached playtime is restored only in the own
        /// view, so a friend's hours are not replaced.
        /// </summary>
        private void ApplyCachedUi()
        {
            if (!IsContentVisible) return;
            if (_statsUiDirty)
                RenderPlayerStats();
            if (weaponStatsUiDirty)
                RenderWeaponStats();
            if (!IsViewingFriend && gameTimeText != null && !string.IsNullOrEmpty(_lastGameTimeText))
                gameTimeText.text = _lastGameTimeText;
        }

        /// <summary>Вызывается из Menu.BlinkTab, когда панель анимированно скрыта.</summary>
        public void OnPanelHidden()
        {
            SetContentVisible(false);
        }

        /// <summary>
        /// Adopts ProfileManager's avatar selection button when none was assigned here, then shows
        /// or hides the own-only editing controls for the current view.
        /// </summary>
        public void RebindOwnProfileUi()
        {
            if (ProfileManager.instance == null) return;
            if (selectAvatarButton == null && ProfileManager.instance.selectImageButton != null)
                selectAvatarButton = ProfileManager.instance.selectImageButton;
            ApplyOwnProfileControlsVisibility();
        }

        /// <summary>
        /// Publishes own identity from session and ProfileManager caches. The media badge,
        /// including Menu's copy, is updated even while hidden, but the name, id and avatar are
        /// written only when visible.
        /// </summary>
        public void ApplyOwnProfileSnapshot()
        {
            if (IsViewingFriend)
                return;
            var profileManager = ProfileManager.instance;
            int userId = ResolveOwnProfileUserId();
            if (userId <= 0)
                return;

            PlayerProfile ownProfile = profileManager != null
                ? profileManager.GetPlayerProfile(userId)
                : null;
            // Assigned before SetMediaBadge so that its id guard accepts this user.
            displayedMediaUserId = userId;

            if (profileManager != null)
            {
                bool isMedia = ownProfile != null && ownProfile.is_media == 1;
                _mediaChannelUrl = ownProfile?.media_channel_url ?? "";
                SetMediaBadge(userId, isMedia);
                Menu.Instance?.SetProfileMediaBadgeVisible(isMedia);
            }

            if (!IsContentVisible)
                return;

            // Name priority is SessionManager.PlayerName, then ProfileManager's name label. An
            // empty result leaves the current nickname text unchanged.
            string name = !string.IsNullOrEmpty(SessionManager.PlayerName)
                ? SessionManager.PlayerName
                : profileManager != null ? profileManager.profileNameText?.text : "";
            if (playerProfileNicknameText != null && !string.IsNullOrEmpty(name))
                playerProfileNicknameText.text = name;
            // The nickname length changes the size of its container, so the layout is rebuilt
            // before the id is placed next to it.
            RebuildProfileInfoLayout();
            if (playerProfileIdText != null)
                playerProfileIdText.text = userId.ToString();

            Sprite avatar = profileManager != null && profileManager.avatarImage != null
                ? profileManager.avatarImage.sprite
                : null;
            // Without a ProfileManager sprite, the avatar is left as is; LoadOwnAvatarCoroutine
            // later sets either the downloaded image or the default.
            if (avatar != null)
            {
                if (playerProfileAvatarImage != null)
                    playerProfileAvatarImage.sprite = avatar;
                if (selectAvatarImage != null)
                    selectAvatarImage.sprite = avatar;
            }
        }

        /// <summary>Тап по чужому нику в чате, до перехода на вкладку профиля.</summary>
        public void PrepareFriendView(int friendId, string friendNickname = "Unknown")
        {
            // Invalidates every in-flight load for the previous target before the new friend id is
            // stored.
            profileLoadSerial++;
            viewingFriendId = friendId;
            viewingFriendNickname = friendNickname;
            displayedMediaUserId = friendId;
            // Empties the weapon list so the previous person's rows are not shown while the friend
            // profile loads. Own rows stay in ownWeaponStats for ClearFriendView.
            ApplyWeaponStats(Array.Empty<WeaponStatisticData>());

            if (playerProfileAvatarImage != null)
                playerProfileAvatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();

            // displayedMediaUserId already equals friendId here, so this hides the badge until
            // ApplyFriendProfileUi reports the friend's media status.
            SetMediaBadge(friendId, false);
            _mediaChannelUrl = "";
            Debug.Log($"[ProfileController] PrepareFriendView friendId={friendId}, nickname={friendNickname}");
        }

        /// <summary>Вернуться со страницы друга к своему профилю.</summary>
        public void ClearFriendView()
        {
            Debug.Log("[ProfileController] ClearFriendView");
            // Bumping the serial also drops any friend replies still in flight, so they cannot
            // overwrite the restored own view.
            profileLoadSerial++;
            viewingFriendId = -1;
            viewingFriendNickname = "";
            displayedMediaUserId = -1;
            if (mediaBadgeImage != null) mediaBadgeImage.gameObject.SetActive(false);
            _mediaChannelUrl = "";
            // A friend's clan avatar may have been written into the same RawImage. Forgetting the
            // cached URL forces UpdateClanInfoDisplay to load the own clan avatar again.
            _loadedOwnClanAvatarUrl = "";
            // Restores the player's own weapon rows and marks both caches dirty, so they render
            // now if visible, or on the next show.
            displayedWeaponStats = ownWeaponStats;
            weaponStatsUiDirty = true;
            _statsUiDirty = true;
            if (IsContentVisible)
            {
                RenderWeaponStats();
                RenderPlayerStats();
            }
            if (gameTimeText != null && !string.IsNullOrEmpty(_lastGameTimeText))
                gameTimeText.text = _lastGameTimeText;
        }

        /// <summary>
        /// Показ вкладки профиля (slide-in 0.25s). Своя загрузка начинается сразу, в фоне.
        /// </summary>
        public void OnPanelShown()
        {
            // Localization runs before the panel becomes visible. RunPanelLoadAsync then picks the
            // own or friend loader from the current viewingFriendId.
            ApplyProfileLocalization();
            SetContentVisible(true);
            ApplyOwnProfileControlsVisibility();
            StartProfileCoroutine(RunPanelLoadAsync());
        }

        /// <summary>Первый кадр вкладки «Профиль» / фоновый прелоад.</summary>
        public void StartLoadOwnProfile()
        {
            // Same path as OnPanelShown without re-applying own-only control visibility, so a
            // caller that opened a friend view keeps its controls state.
            ApplyProfileLocalization();
            SetContentVisible(true);
            StartProfileCoroutine(RunPanelLoadAsync());
        }

        private void ApplyProfileLocalization()
        {
            // Only the English UI gets this pass; other languages return without touching any
            // labels.
            if (GameLocalization.CurrentLanguage != GameLocalization.Language.English)
                return;

            // Localization is applied to the whole root hierarchy. The label override below is
            // then limited to texts under this controller through IsProfileText, so other screens
            // keep their wording.
            var root = transform.root != null ? transform.root.gameObject : gameObject;
            GameLocalization.ApplyTo(root);

            // Inactive labels are included, so hidden parts of the profile are already relabeled
            // before they appear. A label reading the Russian word for help, or "Help", ignoring
            // case and surrounding spaces, becomes "Assists".
            foreach (Text label in root.GetComponentsInChildren<Text>(true))
            {
                if (label == null) continue;
                if ((string.Equals(label.text.Trim(), "Помощь", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(label.text.Trim(), "Help", StringComparison.OrdinalIgnoreCase))
                    && IsProfileText(label.transform))
                    label.text = "Assists";
            }

            // Same override for TextMeshPro labels, which GetComponentsInChildren<Text> does not
            // return.
            foreach (TMPro.TMP_Text label in root.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (label == null) continue;
                if ((string.Equals(label.text.Trim(), "Помощь", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(label.text.Trim(), "Help", StringComparison.OrdinalIgnoreCase))
                    && IsProfileText(label.transform))
                    label.text = "Assists";
            }
        }

        private bool IsProfileText(Transform textTransform)
        {
            // True for this controller's own transform or any descendant of it.
            return textTransform == transform || textTransform.IsChildOf(transform);
        }

        /// <summary>Старый публичный прелоад (если где-то вызывается из ProfileManager).</summary>
        public void PrefetchOwnProfileData()
        {
            // A prefetch always targets the own profile, so any friend view is cleared first. The
            // wait overlay is suppressed because the prefetch runs in the background.
            if (IsViewingFriend)
                ClearFriendView();
            StartProfileCoroutine(RunPanelLoadAsync(showWaitOverlay: false));
        }

        /// <summary>
        /// Общий путь и для первого кадра вкладки, и для фонового прогрева.
        /// </summary>
        public IEnumerator RunPanelLoadAsync(bool showWaitOverlay = true)
        {
            if (showWaitOverlay)
                PlayerStatusManager.Instance?.ShowWaitOverlay();
            try
            {
                if (IsViewingFriend)
                    yield return DisplayFriendProfileAsync();
                else
                    yield return DisplayOwnProfileAsync();
                // Localization runs again after the load, but only when the panel is still
                // visible.
                if (IsContentVisible)
                    ApplyProfileLocalization();
            }
            finally
            {
                // The finally block also hides the overlay when a loader step throws, so the
                // overlay cannot stay up after a failed load.
                if (showWaitOverlay)
                    PlayerStatusManager.Instance?.HideWaitOverlay();
            }
        }

        /// <summary>
        /// Показывает данные профиля от сервера
        /// </summary>
        public void DisplayPlayerProfile()
        {
            // Synchronous variant: the rank and level copy values ProfileManager already holds
            // without fetching, while the stats step still starts a web request through
            // UpdatePlayerStatsDisplay.
            DisplayPlayerProfileBasicInfo();
            UpdateRankDisplay();
            UpdateLevelDisplay();
            UpdatePlayerStatsDisplay();
            UpdateClanInfoDisplay();
        }
        
        /// <summary>
        /// Возвращает к собственному профилю
        /// </summary>
        public void ReturnToOwnProfile()
        {
            // Unlike OnPanelShown, this reloads the own profile directly with no wait overlay.
            ClearFriendView();
            ApplyOwnProfileControlsVisibility();
            // Перезагружаем свой профиль
            StartProfileCoroutine(DisplayOwnProfileAsync());
        }
        
        /// <summary>
        /// Перезагружает профиль друга (для тестирования)
        /// </summary>
        public void DebugReloadFriendProfile()
        {
            // Reloading only makes sense while a friend id is set; in the own view it just logs a
            // warning.
            if (!IsViewingFriend)
            {
                Debug.LogWarning("[ProfileController] viewingFriendId не установлен, нельзя перезагрузить");
                return;
            }
            
            StartProfileCoroutine(DisplayFriendProfileAsync());
        }

        /// <summary>
        /// Фоново обновляет часы в табе профиля.
        /// </summary>
        public void UpdateGameTimeHours(float gameTimeHours)
        {
            // While a friend is viewed, the value is dropped entirely, not cached, so the friend's
            // hours stay on screen.
            if (IsViewingFriend) return;
            string next = FormatPlayTimeHoursNumber(gameTimeHours);
            // An unchanged string still gets pushed when the label differs, for example after the
            // tab opened after the cache was filled elsewhere.
            if (next == _lastGameTimeText)
            {
                // Same snapshot, but the tab may have been opened after the cache was filled.
                if (IsContentVisible && gameTimeText != null && gameTimeText.text != next)
                    gameTimeText.text = next;
                return;
            }
            _lastGameTimeText = next;
            if (IsContentVisible && gameTimeText != null)
                gameTimeText.text = next;
        }

        /// <summary>
        /// Числовая подпись часов в табе «Профиль»: только цифры и разделитель, без слов.
        /// Виджет Menu с PlayTimeCounter дописывает рядом "ч." — тут оставляем только число (один знак после запятой).
        /// </summary>
        public static string FormatPlayTimeHoursNumber(float totalHours)
        {
            if (totalHours < 0f) totalHours = 0f;
            var ci = GameLocalization.CurrentLanguage == GameLocalization.Language.English
                ? System.Globalization.CultureInfo.InvariantCulture
                : System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
            return totalHours.ToString("0.0", ci);
        }

        private void ApplyOwnProfileControlsVisibility()
        {
            // Editing controls are shown only for the own profile.
            if (ownProfileOnlyContent != null)
                ownProfileOnlyContent.SetActive(!IsViewingFriend);
        }
        
        private IEnumerator DisplayOwnProfileAsync()
        {
            // Playtime is pushed only once Menu reports that it has loaded it; otherwise the label
            // keeps its previous value.
            if (Menu.Instance != null && Menu.Instance.HasLoadedGameTime)
                UpdateGameTimeHours(Menu.Instance.CurrentGameTimeHours);
            DisplayPlayerProfileBasicInfo();
            // The current serial is passed along so that the download is discarded if a friend
            // view opens before it finishes.
            StartProfileCoroutine(LoadOwnAvatarCoroutine(ResolveOwnProfileUserId(), profileLoadSerial));
            UpdateClanInfoDisplay();
            // Әр section өз бетінше паралель жүктеледі; бірі кешіксе де,
            // қалғандары уақытында көрінеді.
            StartProfileCoroutine(UpdateRankDisplayAsync());
            StartProfileCoroutine(UpdateLevelDisplayAsync());
            StartProfileCoroutine(UpdatePlayerStatsDisplayAsync());
            // One frame passes and the coroutine returns while the sections it started keep
            // loading on their own.
            yield return null;
        }

        private IEnumerator LoadOwnAvatarCoroutine(int userId, int expectedLoadSerial)
        {
            // No user or no avatar widget means there is nothing to load.
            if (userId <= 0 || playerProfileAvatarImage == null) yield break;
            PlayerProfile cachedProfile = ProfileManager.instance != null
                ? ProfileManager.instance.GetPlayerProfile(userId)
                : null;
            // URL priority: the cached PlayerProfile's image, then the session value, then the
            // stored "ProfileImageUrl" string.
            string ownAvatarUrl = cachedProfile != null
                ? cachedProfile.profile_image
                : "";
            if (string.IsNullOrEmpty(ownAvatarUrl))
                ownAvatarUrl = SessionManager.ProfileImageUrl;
            if (string.IsNullOrEmpty(ownAvatarUrl))
                ownAvatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");
            if (string.IsNullOrEmpty(ownAvatarUrl))
            {
                // Even the default avatar is written only if the same own-view load is still
                // current.
                if (IsContentVisible && !IsViewingFriend && profileLoadSerial == expectedLoadSerial)
                    playerProfileAvatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                yield break;
            }

            // The avatar version comes from the cached profile, or else from the stored
            // "AvatarVersion", falling back to 0. It is passed along with the user id to the
            // avatar cache.
            int avatarVersion = cachedProfile != null
                ? cachedProfile.avatar_version
                : SessionManager.GetStoredInt("AvatarVersion", 0);
            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadAvatarCoroutine(
                userId,
                avatarVersion,
                ownAvatarUrl,
                loaded => texture = loaded);
            // State is rechecked after the download, including the resolved user id, so an avatar
            // fetched for one account is never shown after the session changes to another.
            if (!IsContentVisible || IsViewingFriend || profileLoadSerial != expectedLoadSerial ||
                ResolveOwnProfileUserId() != userId || playerProfileAvatarImage == null)
                yield break;

            // A failed download, indicated by a null texture, falls back to the default avatar
            // instead of leaving a stale image.
            playerProfileAvatarImage.sprite = texture != null
                ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f)
                : UnifiedImageCache.GetDefaultAvatarSprite();
        }
        private void DisplayPlayerProfileBasicInfo()
        {
            // The own identity is skipped entirely while a friend is viewed.
            if (IsViewingFriend) return;
            if (ResolveOwnProfileUserId() <= 0)
            {
                Debug.LogError("[ProfileController] Current user ID is unavailable.");
                return;
            }
            
            if (ProfileManager.instance != null)
            {
                // Ссылки на имя/аватар могут оказаться отключёнными или устаревшими —
                // перепривязываем их до чтения данных.
                RebindOwnProfileUi();
            }

            // Widgets are rebound first because ApplyOwnProfileSnapshot reads ProfileManager's
            // name and avatar widgets.
            ApplyOwnProfileSnapshot();
        }

        /// <summary>SessionManager authoritative; ProfileManager is a cache that may lag one tick behind.</summary>
        private static int ResolveOwnProfileUserId()
        {
            // Returns 0 when neither source has a positive id. Callers treat 0 or less as no
            // signed-in user and bail out.
            int sessionId = SessionManager.ResolveUserId();
            if (sessionId > 0) return sessionId;
            return ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
        }

        /// <summary>Просмотр профиля друга: имя/аватар из friend-profile, свои ранг/клан не трогаем.</summary>
        private IEnumerator DisplayFriendProfileAsync()
        {
            // Loads one friend's profile through the authenticated friend-profile endpoint. Every
            // result is matched against the friend id and serial captured here, and the clan
            // fallback runs only when the reply carries no clan at all.
            Debug.Log($"[ProfileController] DisplayFriendProfileAsync viewingFriendId={viewingFriendId}");

            if (viewingFriendId <= 0)
            {
                Debug.LogError("[ProfileController] viewingFriendId <= 0!");
                yield break;
            }
            // These captured values identify this request; each later check compares them with the
            // live fields to detect a switch made during the await.
            int expectedFriendId = viewingFriendId;
            int expectedLoadSerial = profileLoadSerial;

            ApplyOwnProfileControlsVisibility();

            // Очищаем фон перед загрузкой нового профиля друга
            if (playerStatsBackgroundImage != null)
            {
                // The background belongs to the own profile, so it is blanked and made fully
                // transparent while a friend is shown.
                playerStatsBackgroundImage.texture = null;
                Color bgColor = playerStatsBackgroundImage.color;
                bgColor.a = 0f;
                playerStatsBackgroundImage.color = bgColor;
            }

            // Проверяем ссылки на UI
            if (playerProfileNicknameText == null)
            {
                // Without an assigned nickname label, the first Text found under this object is
                // used instead.
                playerProfileNicknameText = GetComponentInChildren<Text>();
            }
            
            // При вызове сервера все равно используем ID текущего пользователя для авторизации
            int currentUserId = SessionManager.ResolveUserId();
            if (currentUserId <= 0 && ProfileManager.instance != null)
                currentUserId = ProfileManager.instance.userId;

            if (currentUserId <= 0)
            {
                Debug.LogError("[ProfileController] Current user ID is unavailable.");
                yield break;
            }

            string url = "https://vps.game.example:8888" + $"/api/users/{viewingFriendId}/friend-profile";
            
            using (var www = SessionManager.CreateAuthenticatedApiRequest(url, "GET", currentUserId))
            {
                yield return www.SendWebRequest();
                // After the await, the reply is dropped if the view moved to another friend or
                // back to the own profile.
                if (expectedLoadSerial != profileLoadSerial || viewingFriendId != expectedFriendId) yield break;
                
                if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    // Strip UTF-8 BOM if present (causes JSON parse failures with Newtonsoft.Json)
                    string json = www.downloadHandler.text;
                    // A leading UTF-8 byte order mark is removed before JObject.Parse reads the
                    // text.
                    if (json.Length > 0 && json[0] == '\uFEFF')
                        json = json.Substring(1);
                        
                    bool needsClanFallback = false;
                    // C# forbids yield return inside a try block that has a catch clause, so the
                    // clan fallback is only flagged here and awaited after the try.
                    try
                    {
                        // Проверяем что это не ошибка
                        JObject responseObj = JObject.Parse(json);
                        // The server reports failures as JSON with status "error"; the message is
                        // logged and nothing is rendered.
                        if (responseObj["status"]?.ToString() == "error")
                        {
                            Debug.LogError($"[ProfileController] Server error: {responseObj["message"]}");
                            yield break;
                        }
                        
                        // Парсим через ToObject
                        PlayerProfile friendProfile = responseObj.ToObject<PlayerProfile>();
                        // A reply without a nickname is treated as a parse failure, and the whole
                        // response is logged.
                        if (friendProfile == null || string.IsNullOrEmpty(friendProfile.nickname))
                        {
                            Debug.LogError("[ProfileController] Parse error. Response: " + json);
                            yield break;
                        }

                        // Extra guard: never render profile data for a user that is no longer the active view target.
                        if (friendProfile.id != viewingFriendId)
                        {
                            Debug.LogWarning($"[ProfileController] Игнорируем профиль ID={friendProfile.id}, ожидался ID={viewingFriendId}");
                            yield break;
                        }

                        ApplyFriendProfileUi(friendProfile);
                        // The fallback is needed only when the reply has no clan id, tag or name;
                        // any one of them counts as clan data.
                        needsClanFallback = friendProfile.clan_id <= 0
                            && string.IsNullOrEmpty(friendProfile.clan_tag)
                            && string.IsNullOrEmpty(friendProfile.clan_name);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[ProfileController] Parse exception: {ex.Message}");
                        yield break;
                    }

                    if (needsClanFallback)
                        yield return LoadFriendClanFallbackCoroutine(viewingFriendId);
                }
                else
                {
                    Debug.LogError($"[ProfileController] HTTP error: {www.error}");
                }
            }
        }

        private void ApplyFriendProfileUi(PlayerProfile friendProfile)
        {
            // The guards are repeated because this is also the last point before writing to
            // widgets; a hidden panel or a mismatched id renders nothing.
            if (!IsContentVisible || friendProfile == null ||
                !IsViewingFriend || friendProfile.id != viewingFriendId)
                return;

            ApplyWeaponStats(friendProfile.weaponStats);

            if (playerProfileNicknameText != null)
                playerProfileNicknameText.text = friendProfile.nickname;
            SetMediaBadge(friendProfile.id, friendProfile.is_media == 1);
            _mediaChannelUrl = friendProfile.media_channel_url ?? "";
            RebuildProfileInfoLayout();
            if (playerProfileIdText != null)
                playerProfileIdText.text = friendProfile.id.ToString();

            // A non-empty image URL starts an async download. Otherwise the default avatar is set
            // at once, so the previous person's picture does not remain.
            if (!string.IsNullOrEmpty(friendProfile.profile_image))
            {
                StartProfileCoroutine(LoadFriendAvatarCoroutine(
                    friendProfile.id,
                    friendProfile.profile_image,
                    friendProfile.avatar_version));
            }
            else if (playerProfileAvatarImage != null)
            {
                playerProfileAvatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
            }

            if (playerLevelText != null)
            {
                // The friend's level, rank name and progress are recomputed locally from raw XP
                // using ProfileManager's level catalog.
                var progress = PlayerLevelProgress.Compute(
                    PlayerLevelProgress.ResolveCatalog(
                        ProfileManager.instance != null ? ProfileManager.instance.levelCatalog : null),
                    friendProfile.xp);
                playerLevelText.text = $"{progress.level} - {progress.rankName}";
                if (levelAvatarImage != null && progress.rankIcon != null)
                    levelAvatarImage.sprite = progress.rankIcon;
                if (levelSlider != null)
                {
                    levelSlider.minValue = 0f;
                    levelSlider.maxValue = 1f;
                    levelSlider.value = progress.slider01;
                }
                if (levelPointsText != null)
                {
                    // The points label shows XP within the current rank and XP needed for the next
                    // one, or the total XP with MAX at the top rank. N0 adds digit grouping for
                    // the current culture.
                    levelPointsText.text = progress.isMaxRank
                        ? $"{progress.totalXp:N0} | MAX"
                        : $"{progress.xpIntoCurrentRank:N0} | {progress.xpNeededForNextRank:N0}";
                }
            }

            // With zero deaths, K/D equals the kill count. For example, 10 kills and 4 deaths give
            // 2.50, and 7 kills with 0 deaths give 7.00.
            float kd = friendProfile.deaths > 0 ? (float)friendProfile.kills / friendProfile.deaths : friendProfile.kills;
            if (killsText != null) killsText.text = friendProfile.kills.ToString();
            if (deathsText != null) deathsText.text = friendProfile.deaths.ToString();
            if (kdRatioText != null) kdRatioText.text = kd.ToString("F2");

            // Example: 10 kills and 4 deaths fill the kills ring to 10/14 ≈ 0.71 and the deaths
            // ring to ≈ 0.29; with no kills and no deaths, both rings are empty.
            float total = friendProfile.kills + friendProfile.deaths;
            if (killsRadialImage != null) killsRadialImage.fillAmount = total > 0 ? friendProfile.kills / total : 0f;
            if (deathsRadialImage != null) deathsRadialImage.fillAmount = total > 0 ? friendProfile.deaths / total : 0f;

            if (shotsText != null) shotsText.text = friendProfile.shots.ToString();
            if (hitsText != null) hitsText.text = friendProfile.hits.ToString();
            if (accuracyText != null) accuracyText.text = friendProfile.accuracy.ToString("F1");
            if (headshotKillsText != null) headshotKillsText.text = friendProfile.headshotKills.ToString();
            if (headshotAccuracyText != null) headshotAccuracyText.text = friendProfile.headshotAccuracy.ToString("F0");
            if (assistsText != null) assistsText.text = friendProfile.assists.ToString();

            // A negative hour value leaves the label's current text in place instead of showing a
            // number.
            if (gameTimeText != null && friendProfile.game_time_hours >= 0f)
            {
                gameTimeText.text = FormatPlayTimeHoursNumber(friendProfile.game_time_hours);
            }

            // Here a clan counts as present with a positive clan id or a non-empty tag; a name
            // alone does not count.
            ApplyFriendClanUi(
                friendProfile.clan_id > 0 || !string.IsNullOrEmpty(friendProfile.clan_tag),
                friendProfile.clan_tag,
                friendProfile.clan_name,
                friendProfile.clan_avatar_url);
        }

        private void SetMediaBadge(int userId, bool visible)
        {
            // Calls for an id other than the one currently displayed are ignored, which drops late
            // updates meant for a previous target.
            if (userId <= 0 || displayedMediaUserId != userId) return;

            if (mediaBadgeImage != null)
                mediaBadgeImage.gameObject.SetActive(visible);
            if (mediaBadgeButton != null)
            {
                mediaBadgeButton.interactable = visible;
                // The badge button is both disabled and deactivated when the badge is hidden, so
                // it cannot be clicked.
                mediaBadgeButton.gameObject.SetActive(visible);
            }
        }

        private void OnMediaBadgeClicked()
        {
            // With no user displayed, the click is ignored. Otherwise NoticeManager receives the
            // shown id, the nickname currently on screen and the stored channel link.
            if (displayedMediaUserId <= 0) return;
            var noticeManager = NoticeManager.Resolve();
            noticeManager?.ShowMediaAuthor(
                displayedMediaUserId,
                playerProfileNicknameText != null ? playerProfileNicknameText.text : "",
                _mediaChannelUrl);
        }

        public void OnMediaBadgeClickedFromMenu()
        {
            // Entry point for Menu's own badge, so both badges open the same notice for the
            // currently displayed user.
            OnMediaBadgeClicked();
        }

        private void RebuildProfileInfoLayout()
        {
            if (playerProfileNicknameText == null) return;

            // The nickname's parent container is rebuilt, then the canvases are updated, so that
            // sizes are final within the same frame.
            RectTransform infoContainer = playerProfileNicknameText.rectTransform.parent as RectTransform;
            if (infoContainer != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(infoContainer);
            Canvas.ForceUpdateCanvases();
        }

        private void ApplyFriendClanUi(bool hasClan, string clanTag, string clanName, string clanAvatarUrl)
        {
            // Clan widgets are written only while the panel is visible.
            if (!IsContentVisible) return;
            if (hasClan)
            {
                if (clanInfoView != null) clanInfoView.SetActive(true);
                if (noClanText != null) noClanText.SetActive(false);
                if (clanTagDisplayText != null) clanTagDisplayText.text = clanTag;
                // An empty clan name falls back to the translated generic clan label.
                if (clanNameDisplayText != null) clanNameDisplayText.text = string.IsNullOrEmpty(clanName) ? GameLocalization.Translate("Клан") : clanName;
                // The avatar is loaded only when a URL is given; without one, the clan RawImage
                // keeps whatever texture it already had.
                if (!string.IsNullOrEmpty(clanAvatarUrl) && clanAvatarImage != null)
                    StartProfileCoroutine(LoadClanAvatarCoroutine(clanAvatarUrl));
            }
            else
            {
                if (clanInfoView != null) clanInfoView.SetActive(false);
                if (noClanText != null) noClanText.SetActive(true);
                if (clanTagDisplayText != null) clanTagDisplayText.text = "-";
                // Without a clan, the tag shows "-" and the name shows the translated no-clan
                // label.
                if (clanNameDisplayText != null) clanNameDisplayText.text = GameLocalization.Translate("Нет клана");
            }
        }

        private IEnumerator LoadFriendClanFallbackCoroutine(int userId)
        {
            // Looks up a friend's clan through a separate form POST when the friend-profile reply
            // had no clan fields; the serial captured here is checked again after the request.
            int expectedLoadSerial = profileLoadSerial;
            WWWForm form = new WWWForm();
            form.AddField("userId", userId);

            using (var www = UnityWebRequest.Post(serverUrl + "get_user_clan.php", form))
            {
                yield return www.SendWebRequest();

                // The reply is dropped if the view changed or the viewed friend is no longer this
                // user.
                if (profileLoadSerial != expectedLoadSerial || !IsViewingFriend || viewingFriendId != userId)
                    yield break;

                if (www.result != UnityWebRequest.Result.Success)
                    yield break;

                try
                {
                    JObject responseObj = JObject.Parse(www.downloadHandler.text);
                    // Only a status of "success" with a "clan" JSON object is applied; anything
                    // else leaves the clan widgets untouched.
                    if (responseObj["status"]?.ToString() != "success")
                        yield break;

                    if (responseObj["clan"] is not JObject clan)
                        yield break;

                    string clanTag = clan["clan_tag"]?.ToString() ?? "";
                    string clanName = clan["clan_name"]?.ToString() ?? "";
                    string clanAvatarUrl = clan["avatar_url"]?.ToString() ?? "";
                    // Unlike ApplyFriendProfileUi, this path counts a clan as present when either
                    // the tag or the name is non-empty.
                    ApplyFriendClanUi(
                        !string.IsNullOrEmpty(clanTag) || !string.IsNullOrEmpty(clanName),
                        clanTag,
                        clanName,
                        clanAvatarUrl);
                }
                catch (Exception ex)
                {
                    // Parse failures are only logged as warnings, so the rest of the friend
                    // profile stays on screen.
                    Debug.LogWarning($"[ProfileController] Clan fallback parse failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Загружает аватар друга по URL
        /// </summary>
        private IEnumerator LoadFriendAvatarCoroutine(int userId, string avatarUrl, int avatarVersion = 0)
        {
            // The download is skipped unless this user is still the viewed friend and an avatar
            // widget exists.
            if (string.IsNullOrEmpty(avatarUrl) || playerProfileAvatarImage == null || userId != viewingFriendId)
                yield break;
            int expectedLoadSerial = profileLoadSerial;

            Texture2D texture = null;
            // A positive id uses the versioned avatar cache keyed by user and version; other ids
            // fall back to a plain URL cache with the "avatar_" prefix.
            if (userId > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVersion, avatarUrl, tex => texture = tex);
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(avatarUrl, "avatar_", tex => texture = tex);
            }

            // A failed download, indicated by a null texture, keeps the current sprite, which
            // PrepareFriendView or ApplyFriendProfileUi already set to the default.
            if (texture != null && IsContentVisible && IsViewingFriend && viewingFriendId == userId && profileLoadSerial == expectedLoadSerial)
            {
                playerProfileAvatarImage.sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height), 
                    Vector2.one * 0.5f);
            }
        }
        
        /// <summary>
        /// Загружает аватар клана для отображения в профиле
        /// </summary>
        private IEnumerator LoadClanAvatarCoroutine(string clanAvatarUrl)
        {
            // Used for both the own clan and a friend's clan, which share the same RawImage.
            if (string.IsNullOrEmpty(clanAvatarUrl) || clanAvatarImage == null)
                yield break;

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(
                clanAvatarUrl,
                "clan_avatar_",
                tex => texture = tex);
            if (!IsContentVisible)
            {
                // When the panel has closed, the cached URL is forgotten so that the next
                // UpdateClanInfoDisplay requests the avatar again.
                _loadedOwnClanAvatarUrl = "";
                yield break;
            }
            // After the download, only visibility is rechecked, not the serial. A null texture
            // leaves the previous image in place.
            if (texture != null && IsContentVisible)
            {
                clanAvatarImage.texture = texture;
            }
        }

        private string GetLevelName(int level)
        {
            // Without a ProfileManager, a level of 0 or below yields "Unknown" and higher levels
            // get a numbered rank label.
            if (ProfileManager.instance != null)
                return ProfileManager.instance.GetLevelName(level);
            return level <= 0 ? "Unknown" : $"Ранг {level}";
        }

        /// <summary>
        /// Обновляет отображение ранга
        /// </summary>
        private void UpdateRankDisplay()
        {
            // Mirrors the rank widgets that ProfileManager already holds, so this panel shows
            // exactly what those widgets display.
            if (!IsContentVisible || IsViewingFriend || ProfileManager.instance == null) return;
            // Обновляем информацию о ранге из ProfileManager
            if (rankText != null && ProfileManager.instance.duplicateMMRankText != null)
            {
                rankText.text = ProfileManager.instance.duplicateMMRankText.text;
            }
            
            if (rankAvatarImage != null && ProfileManager.instance.duplicateMMRankImage != null)
            {
                rankAvatarImage.sprite = ProfileManager.instance.duplicateMMRankImage.sprite;
            }
            
            if (rankIconBackground != null && ProfileManager.instance.duplicateMMRankImage != null)
            {
                rankIconBackground.sprite = ProfileManager.instance.duplicateMMRankImage.sprite;
            }

            if (rankGradientImage != null)
            {
                // FindFirstObjectByType searches the scene on each call; if no RankManager exists,
                // the gradient color stays unchanged.
                var rankManager = FindFirstObjectByType<Ranks.RankManager>();
                if (rankManager != null && rankManager.mmRankBackgroundColorImage != null)
                {
                    rankGradientImage.color = rankManager.mmRankBackgroundColorImage.color;
                }
            }
        }
        
        /// <summary>
        /// Обновляет отображение уровня
        /// </summary>
        private void UpdateLevelDisplay()
        {
            if (!IsContentVisible || IsViewingFriend || ProfileManager.instance == null) return;
            // ProfileManager fills the level widgets itself; the null argument leaves one of its
            // target slots unset.
            ProfileManager.instance.ApplyLevelUiTo(
                levelAvatarImage, playerLevelText, null, levelPointsText, levelSlider);
        }
        
        /// <summary>
        /// Обновляет информацию о клане (клан-тег + название клана + роль)
        /// </summary>
        private void UpdateClanInfoDisplay()
        {
            // Own clan data comes from Menu's stored clan state, not from a request made by this
            // panel.
            if (!IsContentVisible || IsViewingFriend || ProfileManager.instance == null || Menu.Instance == null) return;
            
            // Получаем данные клана из Menu (сохранены для фоновой проверки)
            var menu = Menu.Instance;
            
            // Membership requires both a clan id and a clan tag; a missing tag shows the no-clan
            // state even when an id is present.
            if (!string.IsNullOrEmpty(menu.CurrentClanId) && !string.IsNullOrEmpty(menu.CurrentClanTag))
            {
                // Пользователь в клане
                if (clanInfoView != null) clanInfoView.SetActive(true);
                if (noClanText != null) noClanText.SetActive(false); // Скрываем текст "Не в клане"
                
                if (clanTagDisplayText != null)
                {
                    clanTagDisplayText.text = menu.CurrentClanTag;
                }
                
                if (clanNameDisplayText != null)
                {
                    clanNameDisplayText.text = string.IsNullOrEmpty(menu.CurrentClanName) 
                        ? GameLocalization.Translate("Клан") 
                        : menu.CurrentClanName;
                }
                
                // The avatar is reloaded only when Menu's URL differs ordinally from the cached
                // one. The cache is updated before the download starts, so repeated calls during a
                // download do not queue duplicates.
                if (clanAvatarImage != null && !string.Equals(_loadedOwnClanAvatarUrl, menu.CurrentClanAvatarUrl, StringComparison.Ordinal))
                {
                    // Грузим только если ссылка на аватар клана изменилась (например, вступили/сменили аватар клана)
                    _loadedOwnClanAvatarUrl = menu.CurrentClanAvatarUrl;
                    if (!string.IsNullOrEmpty(_loadedOwnClanAvatarUrl))
                        StartProfileCoroutine(LoadClanAvatarCoroutine(_loadedOwnClanAvatarUrl));
                    // Если аватар клана отсутствует — RawImage остаётся пустым, ничего не показываем
                }
                
                if (clanRoleNameText != null)
                {
                    // Role strings map to display labels; any unrecognized or empty role falls
                    // back to the member label.
                    clanRoleNameText.text = menu.CurrentUserClanRole switch
                    {
                        "admin" => "Администратор",
                        "moderator" => "Модератор",
                        "officer" => "Офицер",
                        _ => "Участник"
                    };
                }
            }
            else
            {
                // Пользователь НЕ в клане
                if (clanInfoView != null) clanInfoView.SetActive(false);
                if (noClanText != null) noClanText.SetActive(true);
            }
        }
        
        /// <summary>
        /// Обновляет отображение статистики игрока (включая радиальные индикаторы)
        /// </summary>
        public void UpdatePlayerStatsDisplay()
        {
            // Only starts the stats request; the numbers appear when LoadPlayerStats finishes and
            // calls UpdatePlayerStats.
            if (!IsContentVisible || IsViewingFriend)
                return;
            int userId = ResolveOwnProfileUserId();
            if (userId > 0)
                StartProfileCoroutine(LoadPlayerStats());
        }
        // Каждое обновление — самостоятельная корутина.
        // Ошибка в ранге не повлияет на уровень, левел — на бой.
        private IEnumerator UpdateRankDisplayAsync()
        {
            if (ProfileManager.instance == null)
                yield break;

            var rankManager = FindFirstObjectByType<Ranks.RankManager>();
            if (rankManager != null)
            {
                // Одиночный и дуо ранги загружаются параллельно.
                Coroutine soloLoad = StartProfileCoroutine(rankManager.LoadUserMMR(ProfileManager.instance.userId, false));
                Coroutine duoLoad = StartProfileCoroutine(rankManager.LoadUserMMR(ProfileManager.instance.userId, true));
                yield return soloLoad;
                yield return duoLoad;

                // The fresh ratings are copied into ProfileManager's duplicate widgets, which
                // UpdateRankDisplay then reads.
                ProfileManager.instance.UpdateDuplicateRanks(rankManager);
            }

            // Renders even when no RankManager exists, showing whatever ProfileManager already
            // holds.
            UpdateRankDisplay();
        }

        private IEnumerator UpdateLevelDisplayAsync()
        {
            // For an OWN profile always pull fresh XP from the server — PlayerRankUi
            // caches values that do not match this screen. A friend's profile does not
            // write into the own-profile block, so it stays as-is.
            if (!IsViewingFriend && ProfileManager.instance != null)
            {
                yield return ProfileManager.instance.LoadPlayerLevel();
            }
            else
            {
                // This branch runs only for a friend view or with no ProfileManager, and in both
                // cases UpdateLevelDisplay returns without writing anything.
                yield return new WaitForSeconds(0.15f);
            }

            UpdateLevelDisplay();
        }

        private IEnumerator UpdatePlayerStatsDisplayAsync()
        {
            // The delay uses real time, so it is not stretched or frozen by Time.timeScale.
            yield return new WaitForSecondsRealtime(0.2f);
            UpdatePlayerStatsDisplay();
        }

        /// <summary>
        /// Обновляет внутренние значения статистики игрока
        /// </summary>
        public void UpdatePlayerStats(int killsCount, int deathsCount, int shots, int hits, int assistsCount = 0, int headshotKillsCount = 0, float headshotAccuracyPercent = -1f)
        {
            kills = killsCount;
            deaths = deathsCount;
            totalShots = shots;
            totalHits = hits;
            assists = assistsCount;
            headshotKills = headshotKillsCount;
            // Example: 200 shots and 50 hits give accuracy 25. With 0 shots, accuracy is 0 instead
            // of a division by zero.
            accuracy = shots > 0 ? (float)hits / shots * 100f : 0f;
            // A negative value means the headshot rate was not supplied and is derived instead.
            // For example, 40 kills with 10 headshot kills give 25; 0 kills give 0.
            headshotAccuracy = headshotAccuracyPercent >= 0
                ? headshotAccuracyPercent
                : (killsCount > 0 ? (float)headshotKillsCount / killsCount * 100f : 0f);
            
            // Values are stored and marked dirty first, so a hidden panel shows them on its next
            // show through ApplyCachedUi.
            _statsUiDirty = true;
            if (!IsContentVisible)
                return;
            RenderPlayerStats();
        }

        private void ResolveWeaponStatsUi()
        {
            // Runs once per instance. If the view is not found, later calls still return early and
            // per-weapon stats stay unavailable.
            if (weaponStatsUiInitialized) return;
            weaponStatsUiInitialized = true;

            // Always resolve the active container when it was not assigned in the inspector.
            if (weaponStatsView == null)
                weaponStatsView = FindChildRecursive(transform, "WeaponStatsView")?.transform;
            if (weaponStatsView == null)
            {
                Debug.LogWarning("[ProfileController] WeaponStatsView was not found; per-weapon stats will not be displayed.");
                return;
            }

            // Fall back to the authored "WeaponStatistic" child as the row template.
            if (weaponStatisticPrefab == null)
            {
                // Only direct children are searched, and the first one named exactly
                // "WeaponStatistic" becomes the template.
                for (int i = 0; i < weaponStatsView.childCount; i++)
                {
                    Transform child = weaponStatsView.GetChild(i);
                    if (child.name == "WeaponStatistic") { weaponStatisticPrefab = child.gameObject; break; }
                }
            }

            // Bind every authored row and hide it until data arrives.
            for (int i = 0; i < weaponStatsView.childCount; i++)
            {
                Transform child = weaponStatsView.GetChild(i);
                if (!child.name.StartsWith("WeaponStatistic", StringComparison.Ordinal)) continue;
                AddWeaponStatRow(child.gameObject);
                child.gameObject.SetActive(false);
            }

            if (weaponStatisticPrefab == null)
                Debug.LogError("[ProfileController] WeaponStatistic row template was not found under WeaponStatsView.");
        }

        private static Transform FindChildRecursive(Transform root, string childName)
        {
            // Depth-first search in child order that returns the first match; the root's own name
            // is never compared.
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == childName) return child;
                Transform nested = FindChildRecursive(child, childName);
                if (nested != null) return nested;
            }
            return null;
        }

        private void AddWeaponStatRow(GameObject rowObject)
        {
            if (rowObject == null) return;
            var row = new WeaponStatRowView { root = rowObject };
            // A WeaponStatisticRow component supplies the bindings directly; without it, widgets
            // are matched by GameObject name.
            var authored = rowObject.GetComponent<WeaponStatisticRow>();
            if (authored != null)
            {
                row.weaponName = authored.WeaponName;
                row.weaponImage = authored.WeaponImage;
                row.kills = authored.KillsQuantity;
                row.headshotLabel = authored.Accuracy;
                row.headshotAccuracy = authored.AccuracyPercentage;
            }
            else
            {
                // Inactive children are included. If two Text objects share a name, the later one
                // wins, while the first image named "WeaponImage" is kept.
                Text[] texts = rowObject.GetComponentsInChildren<Text>(true);
                Image[] images = rowObject.GetComponentsInChildren<Image>(true);
                for (int t = 0; t < texts.Length; t++)
                {
                    switch (texts[t].gameObject.name)
                    {
                        case "WeaponName": row.weaponName = texts[t]; break;
                        case "Accuracy": row.headshotLabel = texts[t]; break;
                        case "KillsQuantity": row.kills = texts[t]; break;
                        case "AccuracyPercentage": row.headshotAccuracy = texts[t]; break;
                    }
                }
                for (int i = 0; i < images.Length; i++)
                    if (images[i].gameObject.name == "WeaponImage") { row.weaponImage = images[i]; break; }
            }

            // All five widgets are required; a row missing any of them is logged and left out of
            // the pool, and rendering never touches it.
            if (row.weaponName == null || row.weaponImage == null || row.kills == null ||
                row.headshotLabel == null || row.headshotAccuracy == null)
            {
                Debug.LogError("[ProfileController] Weapon statistic row '" + rowObject.name +
                               "' is missing a required binding.");
                return;
            }
            weaponStatRows.Add(row);
        }

        private void ApplyWeaponStats(WeaponStatisticData[] stats)
        {
            // A null array is treated as empty, which hides every row on the next render.
            displayedWeaponStats = stats ?? Array.Empty<WeaponStatisticData>();
            weaponStatsUiDirty = true;
            if (!IsContentVisible)
                return;

            RenderWeaponStats();
        }

        private void RenderWeaponStats()
        {
            // Builds a single list: collectable weapons, with all melee merged into one knife row,
            // padded with zero rows for every collectable non-melee weapon, then sorted by kills
            // in descending order.
            if (!IsContentVisible) return;
            ResolveWeaponStatsUi();
            if (weaponStatsView == null) return;

            // Keyed by weapon id, so each weapon gets at most one row.
            var displayByWeaponId = new Dictionary<int, WeaponStatisticData>();
            var weapons = TallaFen.TS.Gameplay.GameManager.instance != null
                ? TallaFen.TS.Gameplay.GameManager.instance.AllGameWeapons
                : null;
            int knifeId = ResolveCanonicalKnifeId(weapons);
            bool hasMeleeStats = false;

            for (int i = 0; i < displayedWeaponStats.Length; i++)
            {
                var sourceStat = displayedWeaponStats[i];
                if (sourceStat == null) continue;
                // Without a GameManager, every stat is skipped and no entries are collected.
                if (TallaFen.TS.Gameplay.GameManager.instance == null
                    || !TallaFen.TS.Gameplay.GameManager.instance.ShouldCollectWeaponStats(sourceStat.weaponId))
                    continue;
                var weapon = weapons != null && sourceStat.weaponId < weapons.Length
                    ? weapons[sourceStat.weaponId]
                    : null;
                // Melee kills and headshots are summed into a new object under the knife id, so
                // the source data is not modified. For example, a 2-kill and a 3-kill melee weapon
                // give one knife row with 5 kills.
                if (weapon != null && weapon.WeaponType == TallaFen.TS.Gameplay.WeaponClass.Melee)
                {
                    hasMeleeStats = true;
                    if (!displayByWeaponId.TryGetValue(knifeId, out WeaponStatisticData grouped))
                    {
                        grouped = new WeaponStatisticData { weaponId = knifeId };
                        displayByWeaponId.Add(knifeId, grouped);
                    }
                    grouped.kills += sourceStat.kills;
                    grouped.headshotKills += sourceStat.headshotKills;
                    continue;
                }

                // If the same id appears twice, the later entry replaces the earlier one.
                displayByWeaponId[sourceStat.weaponId] = sourceStat;
            }

            if (weapons != null)
            {
                // Adds a zero row for every collectable non-melee weapon that has no stats yet, so
                // the list covers the whole arsenal and not only weapons that were used.
                for (int authoredId = 0; authoredId < weapons.Length; authoredId++)
                {
                    TallaFen.TS.Gameplay.Weapon weapon = weapons[authoredId];
                    if (weapon == null) continue;
                    if (!TallaFen.TS.Gameplay.GameManager.instance.ShouldCollectWeaponStats(authoredId)) continue;
                    if (weapon.WeaponType == TallaFen.TS.Gameplay.WeaponClass.Melee)
                    {
                        hasMeleeStats = true;
                        continue;
                    }
                    if (!displayByWeaponId.ContainsKey(authoredId))
                        displayByWeaponId.Add(authoredId, new WeaponStatisticData { weaponId = authoredId });
                }
            }
            // The profile displays a knife row independently of scoreboard ordering, including
            // fresh accounts that have no melee statistic yet.
            if (hasMeleeStats && !displayByWeaponId.ContainsKey(knifeId))
                displayByWeaponId.Add(knifeId, new WeaponStatisticData { weaponId = knifeId });

            var sortedStats = new List<WeaponStatisticData>(displayByWeaponId.Values);
            // Sorted by kills in descending order, ties by ascending id. Example: id 3 with 12
            // kills, the knife with 5, then ids 1 and 2 with 0 kills each, giving the order 3,
            // knife, 1, 2.
            sortedStats.Sort((left, right) =>
            {
                int byKills = right.kills.CompareTo(left.kills);
                return byKills != 0 ? byKills : left.weaponId.CompareTo(right.weaponId);
            });

            int sourceCount = sortedStats.Count;
            // The pool grows by cloning the template until it covers every entry. Clones are named
            // WeaponStatistic_N, where N is one past the pool size before the clone is added.
            while (weaponStatRows.Count < sourceCount)
            {
                if (weaponStatisticPrefab == null) break;
                int rowsBefore = weaponStatRows.Count;
                GameObject row = Instantiate(weaponStatisticPrefab, weaponStatsView);
                row.name = $"WeaponStatistic_{weaponStatRows.Count + 1}";
                AddWeaponStatRow(row);
                // The loop stops when a clone fails to bind. Further clones of the same
                // template would fail too, so there is no reason to keep instantiating.
                if (weaponStatRows.Count <= rowsBefore) break;
            }

            // Rows beyond the number of entries, or beyond what the pool could grow to, are
            // deactivated.
            int displayCount = Mathf.Min(sourceCount, weaponStatRows.Count);
            for (int row = 0; row < weaponStatRows.Count; row++)
            {
                WeaponStatRowView view = weaponStatRows[row];
                bool active = row < displayCount;
                view.root.SetActive(active);
                if (!active) continue;

                WeaponStatisticData stat = sortedStats[row];
                if (stat == null)
                {
                    view.root.SetActive(false);
                    continue;
                }
                TallaFen.TS.Gameplay.Weapon weapon = TallaFen.TS.Gameplay.GameManager.instance != null
                    && TallaFen.TS.Gameplay.GameManager.instance.AllGameWeapons != null
                    && stat.weaponId >= 0 && stat.weaponId < TallaFen.TS.Gameplay.GameManager.instance.AllGameWeapons.Length
                    ? TallaFen.TS.Gameplay.GameManager.instance.AllGameWeapons[stat.weaponId]
                    : null;
                TallaFen.TS.Gameplay.Weapon canonicalKnife = TallaFen.TS.Gameplay.GameManager.instance != null
                        && TallaFen.TS.Gameplay.GameManager.instance.AllGameWeapons != null
                        && DefaultKnifeWeaponId < TallaFen.TS.Gameplay.GameManager.instance.AllGameWeapons.Length
                    ? TallaFen.TS.Gameplay.GameManager.instance.AllGameWeapons[DefaultKnifeWeaponId]
                    : null;
                // A weapon without a name falls back to "Kabar" for the default knife id and to a
                // numbered weapon label for any other id.
                string weaponName = weapon != null && !string.IsNullOrEmpty(weapon.WeaponName)
                    ? weapon.WeaponName
                    : (stat.weaponId == DefaultKnifeWeaponId ? "Kabar" : $"Оружие #{stat.weaponId}");

                view.weaponName.text = $"{row + 1}. {weaponName}";
                // Any row without an icon, not only the knife row, takes the icon of the weapon at
                // the default knife index when that slot is filled.
                view.weaponImage.sprite = weapon != null ? weapon.GetIconLine() : null;
                if (view.weaponImage.sprite == null && canonicalKnife != null)
                    view.weaponImage.sprite = canonicalKnife.GetIconLine();
                view.kills.text = stat.kills.ToString();
                // Example: 1 headshot out of 5 kills gives 20, shown as "1 / 20%"; 0 kills give "0
                // / 0%".
                float headPercent = stat.kills > 0 ? stat.headshotKills * 100f / stat.kills : 0f;
                view.headshotLabel.text = GameLocalization.Translate("Точность");
                view.headshotAccuracy.text = $"{stat.headshotKills} / {headPercent:F0}%";
            }

            weaponStatsUiDirty = false;
        }

        private static int ResolveCanonicalKnifeId(TallaFen.TS.Gameplay.Weapon[] weapons)
        {
            // Order of choice: the default index if it holds a melee weapon, then GameManager's
            // configured knife id, then the first melee weapon in the array, and finally the
            // default index even if no melee weapon exists.
            if (weapons == null) return DefaultKnifeWeaponId;
            if (DefaultKnifeWeaponId < weapons.Length && weapons[DefaultKnifeWeaponId] != null
                && weapons[DefaultKnifeWeaponId].WeaponType == TallaFen.TS.Gameplay.WeaponClass.Melee)
                return DefaultKnifeWeaponId;
            if (TallaFen.TS.Gameplay.GameManager.instance != null)
            {
                int configured = TallaFen.TS.Gameplay.GameManager.instance.DefaultKnifeWeaponId;
                if (configured >= 0 && configured < weapons.Length && weapons[configured] != null
                    && weapons[configured].WeaponType == TallaFen.TS.Gameplay.WeaponClass.Melee)
                    return configured;
            }
            for (int i = 0; i < weapons.Length; i++)
                if (weapons[i] != null && weapons[i].WeaponType == TallaFen.TS.Gameplay.WeaponClass.Melee) return i;
            return DefaultKnifeWeaponId;
        }

        private void RenderPlayerStats()
        {
            // Friend numbers are written by ApplyFriendProfileUi, so the cached own values are not
            // rendered over them.
            if (!IsContentVisible || IsViewingFriend) return;

            if (killsText != null) killsText.text = kills.ToString();
            if (deathsText != null) deathsText.text = deaths.ToString();
            if (shotsText != null) shotsText.text = totalShots.ToString();
            if (hitsText != null) hitsText.text = totalHits.ToString();
            // Own accuracy and headshot rate are rounded to whole numbers, for example 25.6 shows
            // as "26".
            if (accuracyText != null) accuracyText.text = $"{accuracy:F0}";
            if (headshotKillsText != null) headshotKillsText.text = headshotKills.ToString();
            if (headshotAccuracyText != null) headshotAccuracyText.text = $"{headshotAccuracy:F0}";
            if (assistsText != null) assistsText.text = assists.ToString();
            if (kdRatioText != null)
            {
                float kd = deaths > 0 ? (float)kills / deaths : kills;
                kdRatioText.text = kd.ToString("F2");
            }

            float total = kills + deaths;
            if (killsRadialImage != null)
                killsRadialImage.fillAmount = total > 0 ? kills / total : 0f;
            if (deathsRadialImage != null)
                deathsRadialImage.fillAmount = total > 0 ? deaths / total : 0f;

            _statsUiDirty = false;

            // Each render also starts a fresh background request for the own profile.
            LoadPlayerStatsBackground();
        }
        
        /// <summary>
        /// Загружает фон статистики игрока
        /// </summary>
        private void LoadPlayerStatsBackground()
        {
            if (playerStatsBackgroundImage == null)
                return;
            // The background is loaded only for the own profile and only with a signed-in user.
            if (IsViewingFriend || ResolveOwnProfileUserId() <= 0)
                return;

            StartProfileCoroutine(LoadPlayerStatsBackgroundCoroutine());
        }
        
        /// <summary>
        /// Корутина загрузки фона статистики игрока
        /// Теперь загружает ТОЛЬКО фон профиля (fon_url), БЕЗ премиумного фона
        /// </summary>
        private IEnumerator LoadPlayerStatsBackgroundCoroutine()
        {
            int userId = ResolveOwnProfileUserId();
            if (userId <= 0)
                yield break;
            {
                // Plain GET request with the user id in the query string; no session
                // authentication is attached, unlike the friend-profile request.
                string url = "https://vps.game.example:8888" + $"/api/profile-background/profile?userId={userId}";
                
                using (UnityWebRequest www = UnityWebRequest.Get(url))
                {
                    yield return www.SendWebRequest();
                    
                    // If the panel closed during the request, stats are marked dirty, so the next
                    // show re-renders them and requests the background again.
                    if (!IsContentVisible)
                    {
                        _statsUiDirty = true;
                        yield break;
                    }
                    
                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        string json = www.downloadHandler.text;
                        UserBackgroundData bgData = null;
                        
                        try
                        {
                            // If parsing throws, bgData stays null and the background is cleared
                            // below.
                            bgData = JsonUtility.FromJson<UserBackgroundData>(json);
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"[ProfileController] Background parse error: {e.Message}");
                        }
                        
                        // Загружаем ТОЛЬКО фон профиля из fon_url (если включен)
                        // Premium фон (premium_bg_url) НЕ используем - он с маской и используется только в чате
                        if (bgData != null && bgData.fonOn == "1" && !string.IsNullOrEmpty(bgData.fon_url))
                        {
                            yield return LoadStatsBgTexture(bgData.fon_url);
                        }
                        else
                        {
                            if (playerStatsBackgroundImage != null)
                                playerStatsBackgroundImage.texture = null;
                            SetBackgroundAlpha(0f);
                        }
                    }
                    else
                    {
                        // Ошибка загрузки - скрываем фоновое изображение
                        if (playerStatsBackgroundImage != null)
                            playerStatsBackgroundImage.texture = null;
                        SetBackgroundAlpha(0f);
                    }
                }
            }
        }
        
        /// <summary>
        /// Загружает текстуру изображения для статистики игрока
        /// </summary>
        private IEnumerator LoadStatsBgTexture(string backgroundUrl)
        {
            if (playerStatsBackgroundImage == null || string.IsNullOrEmpty(backgroundUrl))
                yield break;

            // A cache hit skips the download and is applied at once, provided the panel is still
            // visible.
            if (UnifiedImageCache.TryGetTexture(backgroundUrl, out var cachedTexture, "profile_bg_"))
            {
                if (!IsContentVisible)
                {
                    _statsUiDirty = true;
                    yield break;
                }
                playerStatsBackgroundImage.texture = cachedTexture;
                // 175/255 ≈ 0.69, so the background is partly transparent behind the stats.
                SetBackgroundAlpha(175f/255f);
                yield break;
            }

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(
                backgroundUrl,
                "profile_bg_",
                tex => texture = tex);

            if (!IsContentVisible)
            {
                _statsUiDirty = true;
                yield break;
            }

            if (texture != null)
            {
                playerStatsBackgroundImage.texture = texture;
                SetBackgroundAlpha(175f/255f);
            }
            else
            {
                // A failed download, indicated by a null texture, removes any previous background
                // instead of keeping it.
                if (playerStatsBackgroundImage != null)
                    playerStatsBackgroundImage.texture = null;
                SetBackgroundAlpha(0f);
            }
        }

        /// <summary>
        /// Устанавливает прозрачность фонового изображения статистики
        /// </summary>
        private void SetBackgroundAlpha(float alpha)
        {
            if (playerStatsBackgroundImage == null)
                return;
            // When hidden, the alpha is not written; the stats are marked dirty so that the next
            // show re-runs the background load.
            if (!IsContentVisible)
            {
                _statsUiDirty = true;
                return;
            }

            Color color = playerStatsBackgroundImage.color;
            color.a = alpha;
            playerStatsBackgroundImage.color = color;
        }
        
        /// <summary>
        /// Загружает статистику игрока
        /// </summary>
        public IEnumerator LoadPlayerStats()
        {
            int userId = ResolveOwnProfileUserId();
            // Own statistics are fetched only in the own view; while a friend is viewed this
            // coroutine does nothing.
            if (!IsViewingFriend)
            {
                if (userId <= 0)
                    yield break;

                string url = serverUrl + $"get_player_stats.php?userId={userId}";

                using (UnityWebRequest www = UnityWebRequest.Get(url))
                {
                    yield return www.SendWebRequest();

                    // A failed request leaves the previously loaded numbers and rows in place.
                    if (www.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError("[ProfileController] LoadPlayerStats error: " + www.error);
                        yield break;
                    }

                    string json = www.downloadHandler.text;
                    // Parsed with JsonUtility, which fills only fields declared on
                    // PlayerStatsData.
                    PlayerStatsData jsonStats = JsonUtility.FromJson<PlayerStatsData>(json);

                    if (jsonStats != null)
                    {   
                        // Own rows are stored before the view check below, so ClearFriendView can
                        // restore them later.
                        ownWeaponStats = jsonStats.weaponStats ?? Array.Empty<WeaponStatisticData>();
                        UpdatePlayerStats(jsonStats.kills, jsonStats.deaths, jsonStats.shots, jsonStats.hits, jsonStats.assists, jsonStats.headshotKills, jsonStats.headshotAccuracy);
                        // Checked again because a friend view may have opened during the request;
                        // in that case the own rows are stored but not rendered.
                        if (!IsViewingFriend)
                            ApplyWeaponStats(ownWeaponStats);
                    }
                }
            }
            // При viewingFriend мы не перезаписываем свою статистику профилем друга.
        }
        
        /// <summary>
        /// Получает текущее количество убийств
        /// </summary>
        public int GetKills()
        {
            return kills;
        }
        
        /// <summary>
        /// Получает текущее количество смертей
        /// </summary>
        public int GetDeaths()
        {
            return deaths;
        }
        
        /// <summary>
        /// Получает текущее K/D соотношение
        /// </summary>
        public float GetKDRatio()
        {
            // Same formula as the on-screen K/D: with zero deaths the kill count itself is
            // returned.
            return deaths > 0 ? (float)kills / deaths : kills;
        }
        
        /// <summary>
        /// Получает текущее количество выстрелов
        /// </summary>
        public int GetTotalShots()
        {
            return totalShots;
        }
        
        /// <summary>
        /// Получает текущее количество попаданий
        /// </summary>
        public int GetTotalHits()
        {
            return totalHits;
        }
        
        /// <summary>
        /// Получает текущую точность
        /// </summary>
        public float GetAccuracy()
        {
            return accuracy;
        }
        
        /// <summary>
        /// Pool of bound rows, authored rows first and then clones, reused across renders and
        /// across own and friend views.
        /// </summary>
        private readonly List<WeaponStatRowView> weaponStatRows = new List<WeaponStatRowView>();
        /// <summary>
        /// The player's last loaded weapon stats, kept apart so a friend view never replaces them.
        /// </summary>
        private WeaponStatisticData[] ownWeaponStats = Array.Empty<WeaponStatisticData>();
        /// <summary>
        /// Source array for the next RenderWeaponStats pass: either ownWeaponStats or the array of
        /// the friend being viewed.
        /// </summary>
        private WeaponStatisticData[] displayedWeaponStats = Array.Empty<WeaponStatisticData>();

        /// <summary>
        /// Widget bindings for one weapon row; AddWeaponStatRow pools a row only when all five
        /// widgets are bound.
        /// </summary>
        private sealed class WeaponStatRowView
        {
            public GameObject root;
            public Text weaponName;
            public Image weaponImage;
            public Text kills;
            public Text headshotLabel;
            public Text headshotAccuracy;
        }
    }
} // namespace TallaFen.TS.Profile
