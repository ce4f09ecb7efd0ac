/*
 * Drives one friend entry in a friends list. It fills in the nickname, ID, badges, avatar,
 * optional mini-profile background, live status and ban icon, and opens a popup menu of friend
 * actions on click. SetFriendData or ApplyFriendDataInPlace set friendId and then start
 * asynchronous loads. Each load captures friendId and a version counter, and applies its result
 * only if both still match when it finishes, so a card reused for another friend does not show the
 * earlier friend's images. Coroutines run on the card while it is active, otherwise on Menu or
 * FriendsController, and status is refreshed every second by InvokeRepeating.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using System.Collections;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;

namespace TallaFen.TS.Accounts
{
    /// <summary>
    /// Implements IPointerDownHandler only to remember where the card was pressed, so OnCardClicked
    /// can open the popup at that screen point.
    /// </summary>
    public class FriendCard : MonoBehaviour, IPointerDownHandler
    {
        public RawImage avatarImage;
        public Text idText;
        public Text nicknameText;
        public Image authorBadgeImage;
        public Button authorBadgeButton;
        public bool showAuthorBadge = true;
        public Image borderImage;
        public Text statusText;
        public Image devBadgeImage;
        public Image miniProfileBackgroundImage; // Серый фон Profile mini
        public Button viewProfileButton;
        public Image banIconImage;
        public Sprite banSprite;
        public GameObject banInfoPanel;
        /// <summary>
        /// Captured in Awake from the gray background's sizeDelta and reapplied to the custom
        /// background overlay after a background is applied.
        /// </summary>
        public Vector2 originalBackgroundSize;
        public Transform overlayParent;
        /// <summary>
        /// The friend currently shown, 0 until data is set; pending loads compare against it to
        /// discard results meant for a previous friend.
        /// </summary>
        private int friendId;
        /// <summary>
        /// With _loadedMiniBgUrl, remembers the last requested URL so ApplyFriendDataInPlace can
        /// skip reloading an unchanged image.
        /// </summary>
        private string _loadedAvatarUrl;
        private string _loadedMiniBgUrl;
        /// <summary>
        /// Raised on every new avatar request; LoadImageCoroutine captures it and drops its texture
        /// if it has changed, so only the latest request wins.
        /// </summary>
        private int avatarLoadVersion;
        /// <summary>
        /// Overlay created on first use next to miniProfileBackgroundImage; hiding it reveals the
        /// gray image underneath.
        /// </summary>
        private Image customMiniProfileBackgroundImage;
        /// <summary>
        /// Raised by every reset, direct set or new load of the mini background; a pending load
        /// applies its sprite only while its captured value still equals this.
        /// </summary>
        private int miniProfileBackgroundLoadVersion;
        public int FriendId => friendId;
        /// <summary>
        /// Lobby ID parsed from the friend's status on each UpdateStatus; when non-empty, the popup
        /// gets a join-lobby button.
        /// </summary>
        private string friendLobbyId = "";

        private string checkBanUrl = "https://tallafen.example/TS/check_ban.php";
        public FriendPopupMenu popupMenuPrefab;
        /// <summary>
        /// At most one popup per card; OnCardClicked toggles it and the canvas click entry added in
        /// Start destroys it.
        /// </summary>
        private FriendPopupMenu currentPopup;
        private Vector2 lastPointerPosition;
        private Camera lastPointerCamera;
        /// <summary>
        /// Set on press and cleared when OnCardClicked consumes it, so a click with no recorded
        /// press uses the card's own position.
        /// </summary>
        private bool hasPointerPosition;

        public void OnPointerDown(PointerEventData eventData)
        {
            lastPointerPosition = eventData.position;
            // The press camera is kept so the popup converts the screen point with the same camera
            // that saw the press.
            lastPointerCamera = eventData.pressEventCamera;
            hasPointerPosition = true;
        }

        // ==================== МЕТОДЫ КАРТОЧКИ ====================
        public void SetAuthorBadge(bool visible)
        {
            // The flag is stored even when no image or button is assigned, because
            // OnAuthorBadgeClicked checks it before acting.
            showAuthorBadge = visible;
            if (authorBadgeImage != null)
                authorBadgeImage.gameObject.SetActive(visible);
            if (authorBadgeButton != null)
                authorBadgeButton.interactable = visible;
        }

        /// <summary>Серый фон mini Profile; разрывает связь с корутиной / кэшем предыдущего друга.</summary>
        public void ResetMiniProfileBackground()
        {
            // Raising the version makes any in-flight background download ignore its result; only
            // the overlay is hidden, the original gray image is left as is.
            miniProfileBackgroundLoadVersion++;
            if (customMiniProfileBackgroundImage != null)
                customMiniProfileBackgroundImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Applies a sprite at once if the card still shows the given friend. The version is raised
        /// so a pending download cannot overwrite this sprite when it finishes.
        /// </summary>
        public void SetMiniProfileBackground(Sprite sprite, int expectedFriendId)
        {
            if (expectedFriendId != friendId || miniProfileBackgroundImage == null)
                return;
            miniProfileBackgroundLoadVersion++;
            ApplyMiniProfileBackground(sprite);
        }

        /// <summary>
        /// Issues a load ticket to pass back to the three-argument SetMiniProfileBackground, or -1
        /// for a different friend. Example: with the counter at 4 this returns 5; a reset makes it
        /// 6, and a result holding 5 is then ignored.
        /// </summary>
        public int BeginMiniProfileBackgroundLoad(int expectedFriendId)
        {
            if (expectedFriendId != friendId)
                return -1;
            return ++miniProfileBackgroundLoadVersion;
        }

        /// <summary>
        /// Only the load holding the current version for the current friend may apply its result; a
        /// null sprite then goes on to a reset.
        /// </summary>
        public void SetMiniProfileBackground(Sprite sprite, int expectedFriendId, int loadVersion)
        {
            if (expectedFriendId != friendId || loadVersion != miniProfileBackgroundLoadVersion)
                return;
            ApplyMiniProfileBackground(sprite);
        }

        /// <summary>
        /// A null sprite resets to gray, which also raises the version. Otherwise the overlay is
        /// created if needed and shown with white color so the sprite's own colors appear.
        /// </summary>
        private void ApplyMiniProfileBackground(Sprite sprite)
        {
            if (sprite == null)
            {
                ResetMiniProfileBackground();
                return;
            }
            CreateCustomMiniProfileBackgroundLayer();
            // No overlay is created without a source image, so there is nothing to show.
            if (customMiniProfileBackgroundImage == null)
                return;
            customMiniProfileBackgroundImage.sprite = sprite;
            customMiniProfileBackgroundImage.color = Color.white;
            customMiniProfileBackgroundImage.enabled = true;
            customMiniProfileBackgroundImage.gameObject.SetActive(true);
        }

        /// <summary>
        /// Builds the overlay as a sibling placed right after the gray image, copying its anchors,
        /// position, size, pivot, rotation and scale so it covers the same area and draws over it.
        /// It starts inactive and ignores raycasts so clicks reach the controls beneath.
        /// </summary>
        private void CreateCustomMiniProfileBackgroundLayer()
        {
            if (miniProfileBackgroundImage == null || customMiniProfileBackgroundImage != null)
                return;
            var source = miniProfileBackgroundImage.rectTransform;
            var go = new GameObject("CustomMiniProfileBackground", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.SetActive(false);
            go.transform.SetParent(source.parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.anchoredPosition = source.anchoredPosition;
            rect.sizeDelta = source.sizeDelta;
            rect.pivot = source.pivot;
            rect.localRotation = source.localRotation;
            rect.localScale = source.localScale;
            // Index plus one puts it directly after the gray image in draw order: over that image,
            // under any later siblings.
            rect.SetSiblingIndex(source.GetSiblingIndex() + 1);
            customMiniProfileBackgroundImage = go.GetComponent<Image>();
            customMiniProfileBackgroundImage.color = Color.white;
            customMiniProfileBackgroundImage.raycastTarget = false;
            // Copies maskable so the overlay is clipped by the same masks as the image it covers.
            customMiniProfileBackgroundImage.maskable = miniProfileBackgroundImage.maskable;
        }

        /// <summary>
        /// Coroutines stop when their host is disabled, so a hidden card hands them to Menu or
        /// FriendsController when one exists, and falls back to itself otherwise.
        /// </summary>
        private MonoBehaviour CoroutineHost()
        {
            if (isActiveAndEnabled)
                return this;
            if (Menu.Instance != null)
                return Menu.Instance;
            if (FriendsController.Instance != null)
                return FriendsController.Instance;
            return this;
        }

        private void Start()
        {
            // First refresh after half a second, then every second; OnDestroy cancels it.
            InvokeRepeating(nameof(UpdateStatus), 0.5f, 1f);
            
            // Инициализация обработчика закрытия попапа
            var friendsComp = ResolveFriendsComponent();
            var popupCanvas = friendsComp != null ? friendsComp.popupCanvas : null;
            
            // Each card adds its own entry to the shared popup canvas's EventTrigger, and that
            // entry closes only this card's popup.
            if (popupCanvas != null)
            {
                // Добавляем Canvas Group если его нет
                if (popupCanvas.gameObject.GetComponent<CanvasGroup>() == null)
                {
                    popupCanvas.gameObject.AddComponent<CanvasGroup>();
                }
                
                // Добавляем обработчик клика на Canvas
                var eventTrigger = popupCanvas.gameObject.GetComponent<EventTrigger>();
                if (eventTrigger == null)
                {
                    eventTrigger = popupCanvas.gameObject.AddComponent<EventTrigger>();
                }
                
                // The entry listens for PointerClick, which fires after press and release on the
                // same object.
                var pointerUpEntry = new EventTrigger.Entry
                {
                    eventID = EventTriggerType.PointerClick
                };
                pointerUpEntry.callback.AddListener((data) => {
                    if (currentPopup != null)
                    {
                        // Проверяем, не кликнули ли мы по самому попапу
                        var pointerData = data as PointerEventData;
                        if (pointerData != null)
                        {
                            var popupRect = currentPopup.GetComponent<RectTransform>();
                            // The hit test uses the canvas camera; a click inside the popup's
                            // rectangle keeps it open so its own buttons work.
                            if (!RectTransformUtility.RectangleContainsScreenPoint(popupRect, pointerData.position, popupCanvas.worldCamera))
                            {
                                Destroy(currentPopup.gameObject);
                                currentPopup = null;
                            }
                        }
                    }
                });
                eventTrigger.triggers.Add(pointerUpEntry);
            }
        }
        
        /// <summary>
        /// The popup is parented to the popup canvas rather than to the card, so it is destroyed
        /// here explicitly along with the card.
        /// </summary>
        private void OnDestroy()
        {
            if (currentPopup != null)
                Destroy(currentPopup.gameObject);
            CancelInvoke(nameof(UpdateStatus));
        }
        /// <summary>
        /// Runs before OnEnable and Start. It records the background size before any loaded
        /// background changes it, finds the author badge button on the badge image when none is
        /// assigned, and wires the ban icon's Button, if present, to open the ban panel.
        /// </summary>
        private void Awake()
        {
            if (miniProfileBackgroundImage != null)
            {
                originalBackgroundSize = miniProfileBackgroundImage.rectTransform.sizeDelta;
            }

            // OnEnable then removes every listener from this button and adds OnCardClicked again,
            // so the card ends up with one handler.
            viewProfileButton.onClick.AddListener(OnCardClicked);

            if (authorBadgeButton == null && authorBadgeImage != null)
            {
                authorBadgeButton = authorBadgeImage.GetComponent<Button>();
            }
            if (authorBadgeButton != null)
            {
                authorBadgeButton.onClick.AddListener(OnAuthorBadgeClicked);
            }

            if (banIconImage != null)
            {
                var banBtn = banIconImage.GetComponent<Button>();
                if (banBtn != null)
                    banBtn.onClick.AddListener(OnBanIconClicked);
            }
        }

        void OnAuthorBadgeClicked()
        {
            // Ignored until a friend with a positive ID is set or while the badge is hidden; an
            // unknown friend yields an empty channel URL.
            if (friendId <= 0 || !showAuthorBadge) return;
            string chUrl = FindFriendChannelUrl(friendId);
            NoticeManager.Resolve()?.ShowMediaAuthor(
                friendId,
                nicknameText != null ? nicknameText.text : "",
                chUrl);
        }

        string FindFriendChannelUrl(int id)
        {
            // Looks the friend up by ID in FriendsController's current list; returns empty when
            // the controller or the entry is missing.
            var fc = ResolveFriendsComponent();
            if (fc == null) return "";
            var fr = fc.GetCurrentFriends().Find(x => x != null && x.id == id);
            return fr == null ? "" : fr.mediaChannelUrl;
        }

        // ==================== МЕТОДЫ КАРТОЧКИ ====================
        public void SetFriendData(string nickname, int id, string avatarUrl, bool isDeveloper, string miniProfileBackgroundUrl, int isMedia = 0)
        {
            // Full refresh for a newly bound friend: unlike ApplyFriendDataInPlace it always
            // reloads the avatar. The version is raised first so a mini background still loading
            // for the previous friend is discarded.
            miniProfileBackgroundLoadVersion++;
            // Activated so the card is visible and can host its own coroutines.
            if (!gameObject.activeInHierarchy) gameObject.SetActive(true);

            nicknameText.text = nickname;
            // An isMedia value of 1 shows the author badge; any other value hides it.
            SetAuthorBadge(isMedia == 1);
            idText.text = "ID: " + id.ToString();
            // Set before the loads below start, since they capture it to detect staleness.
            friendId = id;
            var ownerFriends = ResolveFriendsComponent();
            // Takes the controller's popup prefab only when the card has none assigned.
            if (ownerFriends != null && popupMenuPrefab == null)
                popupMenuPrefab = ownerFriends.friendPopupMenuPrefab;

            devBadgeImage.gameObject.SetActive(isDeveloper);
            // A new version on every call, so an avatar download from an earlier call is dropped
            // even if its URL is the same.
            avatarLoadVersion++;
            _loadedAvatarUrl = avatarUrl ?? "";
            if (string.IsNullOrEmpty(_loadedAvatarUrl))
                SetDefaultAvatar();
            else
                LoadImageSafe(_loadedAvatarUrl, avatarImage, false);

            // Для обычной карточки: загружаем mini_profile, если есть
            if (!string.IsNullOrEmpty(miniProfileBackgroundUrl))
            {
                // A non-empty URL starts the mini background load; otherwise the gray default is
                // restored.
                _loadedMiniBgUrl = miniProfileBackgroundUrl;
                LoadMiniProfileBackgroundSafe(miniProfileBackgroundUrl);
            }
            else if (miniProfileBackgroundImage != null)
            {
                _loadedMiniBgUrl = null;
                ResetMiniProfileBackground();
            }

            // The developer badge's sprite is replaced by a larger image downloaded from a fixed
            // address.
            if (isDeveloper && devBadgeImage != null)
                CoroutineHost().StartCoroutine(LoadImageWithOriginalSize("https://tallafen.example/fons/dev_badge_large.png", devBadgeImage));

            // Status and ban state are refreshed now rather than on the next repeating tick.
            UpdateStatus();
            CheckBanStatus(id);
        }

        /// <summary>Обновить уже инстанцированную карточку без Destroy/Instantiate (список друзей, onlyOnline).</summary>
        public void ApplyFriendDataInPlace(Friend friend)
        {
            if (friend == null)
                return;

            // Only a different friend cancels a pending mini background load; the same friend lets
            // it finish.
            bool idChanged = friendId != friend.id;
            if (idChanged)
                miniProfileBackgroundLoadVersion++;
            if (!gameObject.activeInHierarchy) gameObject.SetActive(true);

            nicknameText.text = friend.nickname;
            SetAuthorBadge(friend.isMedia == 1);
            idText.text = "ID: " + friend.id.ToString();
            friendId = friend.id;
            var ownerFriends = ResolveFriendsComponent();
            if (ownerFriends != null && popupMenuPrefab == null)
                popupMenuPrefab = ownerFriends.friendPopupMenuPrefab;
            if (devBadgeImage != null)
                devBadgeImage.gameObject.SetActive(friend.isDeveloper);

            string newAv = friend.avatarUrl ?? "";
            // An empty URL always shows the default and raises the version so an older download
            // cannot replace it.
            if (string.IsNullOrEmpty(newAv))
            {
                _loadedAvatarUrl = newAv;
                avatarLoadVersion++;
                SetDefaultAvatar();
            }
            else if (idChanged || _loadedAvatarUrl != newAv)
            {
                avatarLoadVersion++;
                _loadedAvatarUrl = newAv;
                LoadImageSafe(newAv, avatarImage, false);
            }

            // Requires fonMINIOn to be the string "1" and a non-empty URL, whereas SetFriendData
            // checks only the URL; an unchanged URL skips the reload.
            if (friend.fonMINIOn == "1" && !string.IsNullOrEmpty(friend.miniProfileBackgroundUrl))
            {
                if (_loadedMiniBgUrl != friend.miniProfileBackgroundUrl)
                {
                    _loadedMiniBgUrl = friend.miniProfileBackgroundUrl;
                    LoadMiniProfileBackgroundSafe(friend.miniProfileBackgroundUrl);
                }
            }
            else if (miniProfileBackgroundImage != null)
            {
                _loadedMiniBgUrl = null;
                ResetMiniProfileBackground();
            }

            UpdateStatus();
            CheckBanStatus(friend.id);
        }

        public void UpdateStatus()
        {
            // Skipped without a status label or a status manager, leaving the previous text and
            // lobby ID.
            if (statusText == null || PlayerStatusManager.Instance == null) return;

            string statusCode = PlayerStatusManager.Instance.GetPlayerStatus(friendId);

            // In a lobby, a lobby label is shown and the lobby ID extracted; otherwise a
            // translated status text is shown and the lobby ID cleared.
            if (PlayerStatusManager.Instance.IsPlayerInLobby(friendId))
            {
                statusText.text = GameLocalization.Translate("В лобби");
                // A null result becomes empty so the popup leaves out the join button.
                friendLobbyId = PlayerStatusManager.Instance.ExtractLobbyIdFromStatus(statusCode) ?? "";
            }
            else
            {
                string status = PlayerStatusManager.Instance.GetRussianStatus(statusCode, 0);
                statusText.text = GameLocalization.Translate(status);
                friendLobbyId = "";
            }

            // One status color tints both the text and the border.
            Color statusColor = PlayerStatusManager.Instance.GetStatusColor(statusCode);
            statusText.color = statusColor;

            if (borderImage != null)
            {
                // Re-enabled on every update so the border shows the color even if it starts
                // disabled.
                borderImage.enabled = true;
                borderImage.color = statusColor;
            }
        }

        /// <summary>
        /// A cache hit under the avatar prefix applies at once; otherwise a download starts
        /// carrying the current friend ID and avatar version. An empty URL sets the default avatar.
        /// </summary>
        void LoadImageSafe(string url, RawImage targetImage, bool resize = false)
        {
            if (string.IsNullOrEmpty(url) || targetImage == null)
            {
                if (targetImage != null) SetDefaultAvatar();
                return;
            }

            if (UnifiedImageCache.TryGetTexture(url, out var cached, "avatar_"))
            {
                targetImage.texture = cached;
                if (resize && targetImage.GetComponent<RectTransform>() is RectTransform rt)
                    rt.sizeDelta = originalBackgroundSize;
                return;
            }

            // Menu is preferred as host even when the card is active, so the download keeps
            // running if the card is disabled midway.
            if (Menu.Instance != null)
                Menu.Instance.StartCoroutine(LoadImageCoroutine(url, targetImage, resize, friendId, avatarLoadVersion));
            else
                CoroutineHost().StartCoroutine(LoadImageCoroutine(url, targetImage, resize, friendId, avatarLoadVersion));
        }

        void SetDefaultAvatar()
        {
            if (avatarImage != null)
            {
                avatarImage.texture = UnifiedImageCache.GetDefaultAvatarTexture();
            }
        }

        /// <summary>
        /// Applies the texture only if friendId and avatarLoadVersion still match the values
        /// captured at start. Example: a load with version 3 finishing after SetFriendData raised
        /// it to 4 is discarded. A failed avatar download shows the default avatar; a failed resize
        /// load leaves the image as is.
        /// </summary>
        System.Collections.IEnumerator LoadImageCoroutine(
            string url,
            RawImage targetImage,
            bool resize,
            int expectedFriendId,
            int expectedLoadVersion)
        {
            if (string.IsNullOrEmpty(url) || targetImage == null)
                yield break;

            // The resize flag picks the cache prefix and route: avatars without resize use the
            // per-friend avatar download when an ID is set, everything else the generic URL
            // download.
            string cacheKey = resize ? "mini_profile_bg_" : "avatar_";
            Texture2D texture = null;
            if (!resize && friendId > 0)
                yield return UnifiedImageCache.DownloadAvatarCoroutine(friendId, 0, url, t => texture = t);
            else
                yield return UnifiedImageCache.DownloadUrlCoroutine(url, cacheKey, t => texture = t);

            if (expectedFriendId != friendId || expectedLoadVersion != avatarLoadVersion)
                yield break;

            if (texture != null)
            {
                targetImage.texture = texture;
                if (resize && targetImage.GetComponent<RectTransform>() is RectTransform rt)
                    rt.sizeDelta = originalBackgroundSize;
            }
            else if (!resize)
            {
                SetDefaultAvatar();
            }
        }

        /// <summary>
        /// Makes a sprite spanning the whole texture with a centered pivot; a failed download
        /// leaves the current sprite.
        /// </summary>
        System.Collections.IEnumerator LoadImageWithOriginalSize(string url, Image targetImage)
        {
            if (targetImage == null || string.IsNullOrEmpty(url)) yield break;

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "icon_", t => texture = t);
            if (texture != null)
            {
                targetImage.sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
        }

        void CheckBanStatus(int userId)
        {
            // Skipped when the card has no ban icon to show.
            if (banIconImage == null) return;

            var host = CoroutineHost();
            host.StartCoroutine(CheckBanStatusCoroutine(userId));
        }

        // ==================== ФОН PROFILE ПРИ КЛИКЕ ====================
        public void ShowProfileBackground(int userId)
        {
            // Used by the popup's view-profile action; the fetched background is shown on this
            // card's mini-profile overlay.
            CoroutineHost().StartCoroutine(LoadProfileBackgroundCoroutine(userId));
        }

        /// <summary>
        /// Requests the user's background info as JSON and loads an image only when fonOn is the
        /// string "1" and fon_url is non-empty. Parse errors and failed requests are logged as
        /// warnings and leave the card unchanged.
        /// </summary>
        System.Collections.IEnumerator LoadProfileBackgroundCoroutine(int userId)
        {
            string url = "https://vps.tallafen.example:8888" + $"/api/profile-background/profile?userId={userId}";
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    string json = www.downloadHandler.text;
                    UserBackgroundInfo data = null;
                    try { data = JsonUtility.FromJson<UserBackgroundInfo>(json); }
                    catch (System.Exception ex) { Debug.LogWarning("[FriendCard] Failed to parse profile background: " + ex.Message); }
                    if (data != null && data.fonOn == "1" && !string.IsNullOrEmpty(data.fon_url))
                    {
                        // The nested yield runs the image load inside this coroutine, so the
                        // request is disposed only after that load ends.
                        yield return LoadProfileBgTexture(data.fon_url);
                    }
                }
                else
                {
                    Debug.LogWarning("[FriendCard] Profile background request failed: " + www.error);
                }
            }
        }

        /// <summary>
        /// Applies its result without any friend or version check, to whichever friend the card
        /// shows when it completes; a failed download resets to gray. Sprites are cached under
        /// their own prefix, apart from mini backgrounds.
        /// </summary>
        System.Collections.IEnumerator LoadProfileBgTexture(string backgroundUrl)
        {
            if (string.IsNullOrEmpty(backgroundUrl)) yield break;
            if (UnifiedImageCache.TryGetSprite(backgroundUrl, out var cached, "profile_bg_"))
            {
                ApplyMiniProfileBackground(cached);
                yield break;
            }

            Sprite sprite = null;
            yield return UnifiedImageCache.DownloadUrlSpriteCoroutine(backgroundUrl, "profile_bg_", s => sprite = s);
            if (sprite != null)
                ApplyMiniProfileBackground(sprite);
            else
                ResetMiniProfileBackground();
        }

        /// <summary>
        /// Takes a version ticket before checking the cache, so even a cache hit cancels a slower
        /// download still running for this card; a hit also restores the overlay size.
        /// </summary>
        void LoadMiniProfileBackgroundSafe(string url)
        {
            if (miniProfileBackgroundImage == null || string.IsNullOrEmpty(url))
                return;
            // Example: the counter goes from 7 to 8 and lv is 8; if the friend changes before the
            // download ends, the counter moves past 8 and the result is dropped.
            int lv = BeginMiniProfileBackgroundLoad(friendId);
            int expectedFid = friendId;
            if (UnifiedImageCache.TryGetSprite(url, out var cached, "mini_profile_bg_"))
            {
                SetMiniProfileBackground(cached, expectedFid, lv);
                if (customMiniProfileBackgroundImage != null)
                    customMiniProfileBackgroundImage.rectTransform.sizeDelta = originalBackgroundSize;
                return;
            }
            CoroutineHost().StartCoroutine(LoadMiniProfileBackgroundCoroutine(url, lv, expectedFid));
        }

        /// <summary>
        /// The version and friend check is made here and again in SetMiniProfileBackground; a null
        /// sprite from a failed download resets to gray, and the size is restored only when a
        /// sprite was applied.
        /// </summary>
        System.Collections.IEnumerator LoadMiniProfileBackgroundCoroutine(string url, int loadVersion, int expectedFriendId)
        {
            Sprite sprite = null;
            yield return UnifiedImageCache.DownloadUrlSpriteCoroutine(url, "mini_profile_bg_", s => sprite = s);
            if (loadVersion == miniProfileBackgroundLoadVersion && expectedFriendId == friendId)
            {
                SetMiniProfileBackground(sprite, expectedFriendId, loadVersion);
                if (sprite != null && customMiniProfileBackgroundImage != null)
                    customMiniProfileBackgroundImage.rectTransform.sizeDelta = originalBackgroundSize;
            }
        }

        /// <summary>
        /// Posts the user ID as a form field and reads is_banned from the JSON reply: 1 or 2 shows
        /// the ban icon with banSprite, any other value hides it. A failed request logs an error
        /// and leaves the icon unchanged.
        /// </summary>
        System.Collections.IEnumerator CheckBanStatusCoroutine(int userId)
        {
            WWWForm form = new WWWForm();
            form.AddField("user_id", userId);

            using (UnityWebRequest www = UnityWebRequest.Post(checkBanUrl, form))
            {
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    var response = JsonUtility.FromJson<BanResponse>(www.downloadHandler.text);
                    if (response.is_banned == 1 || response.is_banned == 2)
                    {
                        banIconImage.gameObject.SetActive(true);
                        banIconImage.sprite = banSprite;
                    }
                    else
                    {
                        banIconImage.gameObject.SetActive(false);
                    }
                }
                else
                {
                    Debug.LogError("Error checking ban status: " + www.error);
                }
            }
        }

        void OnBanIconClicked()
        {
            // Only opens the panel; nothing in the card closes it.
            if (banInfoPanel != null) banInfoPanel.SetActive(true);
        }

        public void SetAlpha(Image image, float alpha)
        {
            // Color is a struct, so it is copied, its alpha changed and assigned back; RGB stays
            // the same.
            Color color = image.color;
            color.a = alpha;
            image.color = color;
        }

        // ==================== МЕНЮ ДРУЗЕЙ И РЕФЕРЕНС ====================

        /// <summary>Компоненты FriendsController на неактивных панелях всё ещё доступны через FindAnyObjectByType.</summary>
        FriendsController ResolveFriendsComponent()
        {
            // The singleton is preferred; otherwise the scene search, which includes inactive
            // objects, runs on each call.
            if (FriendsController.Instance != null)
                return FriendsController.Instance;
            return FindAnyObjectByType<FriendsController>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// When Menu reports success, its bindings are returned as given and its prefab is cached
        /// on the card. Otherwise the card's own prefab is tried, then FriendsController's, and
        /// success needs both a prefab and a canvas.
        /// </summary>
        bool TryResolvePopupContext(out FriendsController friends, out FriendPopupMenu prefab, out Canvas popupCanvas, out Image popupBlocker)
        {
            friends = null;
            prefab = null;
            popupCanvas = null;
            popupBlocker = null;
            if (Menu.Instance != null && Menu.Instance.TryGetFriendPopupBindings(out prefab, out popupCanvas, out popupBlocker))
            {
                friends = ResolveFriendsComponent();
                if (prefab != null)
                    popupMenuPrefab = prefab;
                return true;
            }
            friends = ResolveFriendsComponent();
            prefab = popupMenuPrefab;
            if (prefab == null && friends != null)
                prefab = friends.friendPopupMenuPrefab;
            if (prefab != null)
                popupMenuPrefab = prefab;
            popupCanvas = friends != null ? friends.popupCanvas : null;
            popupBlocker = friends != null ? friends.popupBlocker : null;
            return prefab != null && popupCanvas != null;
        }

        /// <summary>
        /// Toggles the popup: a second click closes the open one. Opening consumes the press flag,
        /// so a later click without a press uses the card's position instead of an old point.
        /// </summary>
        public void OnCardClicked()
        {
            if (!TryResolvePopupContext(out var friendsController, out var prefab, out var popupCanvas, out var popupBlocker))
            {
                Debug.LogError("[FriendCard] Назначь Friend Popup Menu Prefab и Friend Popup Canvas на компоненте Menu (DDOL).");
                return;
            }

            // Если попап уже открыт, закрываем его при повторном клике
            if (currentPopup != null)
            {
                Destroy(currentPopup.gameObject);
                currentPopup = null;
                return;
            }

            // Открытие popup в точке последнего нажатия клавиши мыши.
            bool hasPointerPosition = this.hasPointerPosition;
            // Example: a press at (400, 300) opens the popup there using the press camera; without
            // a recorded press, the card's world position is projected with the canvas camera.
            Vector2 targetPosition = hasPointerPosition
                ? lastPointerPosition
                : RectTransformUtility.WorldToScreenPoint(popupCanvas.worldCamera, transform.position);
            this.hasPointerPosition = false;
            Camera targetCamera = hasPointerPosition ? lastPointerCamera : popupCanvas.worldCamera;

            // Используем сохраненную ссылку на FriendsController; fallback — активный или неактивный объект сцены.
            currentPopup = Instantiate(prefab, popupCanvas.transform);

            // Устанавливаем сохраненную ссылку на FriendsController в попапе
            if (friendsController != null)
            {
                currentPopup.friendsReference = friendsController;
            }
            else
            {
                Debug.LogWarning("[FriendCard] Friends component not found for popup");
            }
            
            // Убеждаемся, что попап рендерится поверх остального UI
            currentPopup.transform.SetAsLastSibling();

            // В сдвинутом Canvas тоже должен быть полноэкранный blocker, иначе клики проходят насквозь.
            Image targetPopupBlocker = popupBlocker;
            if (targetPopupBlocker == null && friendsController != null)
            {
                targetPopupBlocker = friendsController.popupBlocker;
            }
            if (targetPopupBlocker != null)
            {
                targetPopupBlocker.gameObject.SetActive(true);
                // One index below the popup, so the blocker covers the rest of its parent's UI
                // while the popup stays above it.
                targetPopupBlocker.transform.SetSiblingIndex(currentPopup.transform.GetSiblingIndex() - 1);
            }

            // Добавляем кнопки
            currentPopup.AddButton("Посмотреть профиль", () => {
                if(Menu.Instance != null) {
                    Menu.Instance.ShowFriendProfile(friendId, nicknameText != null ? nicknameText.text : "Unknown");
                } else {
                    Debug.LogError("[FriendCard] ❌ Menu.Instance == null!");
                }
                // The profile background is fetched in addition to opening the profile view.
                ShowProfileBackground(friendId);
            });
            currentPopup.AddButton("Написать сообщение", () => {
                if(Menu.Instance != null) {
                    Menu.Instance.ShowMessagesPanel();
                    Menu.Instance.OpenPrivateChatWith(friendId);
                }
            });

            // Offered only while UpdateStatus has found a lobby ID for this friend.
            if (!string.IsNullOrEmpty(friendLobbyId))
            {
                currentPopup.AddButton("Присоединиться к лобби", () => {
                    if(Menu.Instance != null) {
                        Menu.Instance.TryJoinFriendLobby(friendLobbyId);
                    } else {
                        Debug.LogError("[FriendCard] ❌ Menu.Instance или testServer не найдены!");
                    }
                });
            }

            // Проверяем, создал ли игрок лобби
            if (Menu.Instance != null &&
                !string.IsNullOrEmpty(Menu.Instance.currentLobbyId) &&
                Menu.Instance.currentLobbyLeaderId == (ProfileManager.instance?.userId ?? 0))
            {
                // Shown only when the local user leads the current lobby; with no profile, the
                // leader ID is compared with 0.
                currentPopup.AddButton("Пригласить в лобби", () => {
                    if(Menu.Instance != null && Menu.Instance.testServer != null) {
                        // Falls back to a generated name when the nickname label is missing.
                        Menu.Instance.SendLobbyInvite(friendId, nicknameText?.text ?? $"Player_{friendId}");
                    } else {
                        Debug.LogError("[FriendCard] ❌ Menu.Instance или testServer не найдены!");
                    }
                });
            }
            currentPopup.AddButton("Удалить из друзей", () => {
                // Закрываем попап перед удалением
                if (currentPopup != null)
                {
                    // The popup is closed first, then the removal is requested through Menu.
                    Destroy(currentPopup.gameObject);
                    currentPopup = null;
                }
                
                if(Menu.Instance != null)
                {
                    // Вызываем удаление через Menu
                    Menu.Instance.OnDeleteFriendButtonClicked(friendId);
                }
            });

            // Позиционируем попап
            currentPopup.SetPosition(targetPosition, popupCanvas.GetComponent<RectTransform>(), transform.GetComponent<RectTransform>().position, targetCamera);
        }

        void OnEnable()
        {
            // Переустанавливаем кликабельность при активации объекта
            if (viewProfileButton != null)
            {
                // Clearing before adding keeps one handler across repeated enables, including the
                // one Awake added.
                viewProfileButton.onClick.RemoveAllListeners();
                viewProfileButton.onClick.AddListener(OnCardClicked);
            }
        }

        [System.Serializable]
        public class BanResponse
        {
            /// <summary>
            /// JsonUtility maps public fields by name, so this field matches the reply's key.
            /// </summary>
            public int is_banned;
        }

        [System.Serializable]
        public class UserBackgroundInfo
        {
            /// <summary>
            /// Compared as the string "1", not parsed as a number.
            /// </summary>
            public string fonOn;
            public string fon_url;
        }
    }
}
