/*
 * Keeps the signed-in user's friends in memory and shows them as FriendCard objects in up to two
 * list containers. The list comes from the game API, or from JSON staged earlier with
 * StagePreloadedFriends. LoadFriendsList runs full reloads, guarded by a load-in-progress flag, a
 * per-account generation counter and a 60-second freshness window. Realtime events from
 * FriendsRealtimeBridge and status events from PlayerStatusManager patch the list and its cards in
 * place. When both containers are inactive, UI work is flagged through _deferFriendsUiRebuild and
 * replayed later in OnEnable or EnsureFriendsPanelOpen. A deleted friend is removed locally first,
 * and the server is then told over WebSocket or HTTP.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
using Newtonsoft.Json.Linq;
using System;
using TallaFen.TS.UI;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using System.Linq;

namespace  TallaFen.TS.UI
{
    /// <summary>
    /// Awake makes the first instance to run it the static Instance, and OnDestroy clears Instance
    /// only when it points to this object. Any later copies keep working on their own fields but
    /// cannot be reached through Instance.
    /// </summary>
    public sealed class FriendsController : MonoBehaviour
    {
        /// <summary>
        /// Base address for every request built here: the friends list GET and DELETE, and the mini
        /// profile background lookup.
        /// </summary>
        private const string ApiBaseUrl = "https://game-api.example:8888";

        /// <summary>
        /// Serialized reference that is only exposed read-only through PanelBindings.
        /// </summary>
        [SerializeField] private FriendsPanelBindings panelBindings;
        /// <summary>
        /// Optional panel root; when it is left unassigned, PanelRoot falls back to this
        /// component's own GameObject.
        /// </summary>
        [SerializeField] private GameObject friendsPanelRoot;

        /// <summary>Корень панели «Друзья».</summary>
        public GameObject PanelRoot => friendsPanelRoot != null ? friendsPanelRoot : gameObject;

        public FriendsPanelBindings PanelBindings => panelBindings;

        /// <summary>
        /// Returns this controller itself, so callers that expect a separate friends manager get
        /// the same object.
        /// </summary>
        public FriendsController FriendsManager => this;

        /// <summary>
        /// Replaces profileManager only with a non-null value, so a null argument keeps the
        /// previous binding. profileManager is the first place DeleteFriendOnServerCoroutine looks
        /// for the user id.
        /// </summary>
        public void RebindProfileManager(ProfileManager manager)
        {
            if (manager != null)
            {
                profileManager = manager;
            }
        }

        // Префаб карточки друга
        public GameObject friendCardPrefab;
        /// <summary>
        /// Primary card container. NeedsFriendsUiRebuild always checks its card count, and
        /// SyncFriendsListUi does nothing while it is null.
        /// </summary>
        public Transform friendsListContainer;
        /// <summary>
        /// Empty-list label. ClearFriendsListUi spares it when it sits inside friendsListContainer,
        /// and it is shown whenever the total count is zero.
        /// </summary>
        public Text noFriendsText;
        public ProfileManager profileManager;
        /// <summary>
        /// Second counter label; it receives the same text as friendsCountText.
        /// </summary>
        public Text onlineFriendsCountText2;
        /// <summary>
        /// Optional second list. Every card add, remove, refresh and sort is repeated here, so each
        /// friend normally has one card in each container.
        /// </summary>
        public Transform friendsListContainer2;
        /// <summary>
        /// Empty-state object for the second list, shown when the total count is zero.
        /// </summary>
        public GameObject noFriendsView2;

        // Счетчик друзей
        public Text friendsCountText;
        /// <summary>
        /// When searchFriendButton is clicked, the trimmed, lower-cased text of this field filters
        /// which cards are shown.
        /// </summary>
        public InputField searchFriendInputField;
        public Button searchFriendButton;

        // Попап управления другом
        public FriendPopupMenu friendPopupMenuPrefab;
        /// <summary>
        /// Parent of any open FriendPopupMenu objects; both CloseFriendPopups and a click on the
        /// blocker destroy every popup found under it.
        /// </summary>
        public Canvas popupCanvas;
        /// <summary>
        /// Blocker that Start makes transparent and clickable; clicking it closes all popups.
        /// </summary>
        public Image popupBlocker;

        // Время последнего удаления друга — защита от сброса при начале перезагрузки
        private float lastDeletionTime = 0f;
        /// <summary>
        /// Seconds after a local deletion during which the periodic reload is skipped. This stops a
        /// server list that still contains the removed friend from bringing the card back.
        /// </summary>
        private const float DELETION_COOLDOWN = 3f;

        /// <summary>
        /// Guard flags: Awake, OnEnable and Start all try to subscribe, and these make each
        /// subscription happen at most once.
        /// </summary>
        bool _realtimeSubscribed;
        bool _statusUpdatesSubscribed;
        /// <summary>
        /// Set when the list changes while both containers are inactive. OnEnable and
        /// EnsureFriendsPanelOpen consume it and then rebuild or refresh the cards.
        /// </summary>
        bool _deferFriendsUiRebuild;

        /// <summary>
        /// Кэш предзагруженного списка друзей из дневной сессии.
        /// Потребляется при первом входе в панель, чтобы не делать лишний запрос на сервер.
        /// </summary>
        private static int preloadedFriendsUserId;
        /// <summary>
        /// Staged JSON, paired with preloadedFriendsUserId. Both fields are static, so they outlive
        /// a recreated controller, and they are cleared together whenever a take is attempted.
        /// </summary>
        private static string preloadedFriendsJson;

        /// <summary>
        /// Stages friends-list JSON for userId after checking that it parses and contains a friends
        /// array. It returns false and leaves any earlier staged data untouched when the id is not
        /// positive, the JSON is blank, or parsing fails. Only the raw string is stored; it is
        /// parsed again when taken. Example: StagePreloadedFriends(42, json) followed by the first
        /// LoadFriendsList for user 42 shows those friends without a request.
        /// </summary>
        public static bool StagePreloadedFriends(int userId, string json)
        {
            if (userId <= 0 || string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                // JsonUtility.FromJson throws on malformed JSON; the exception is caught below and
                // turned into a false result.
                FriendsList list = JsonUtility.FromJson<FriendsList>(json);
                if (list == null || list.friends == null)
                {
                    return false;
                }

                preloadedFriendsUserId = userId;
                preloadedFriendsJson = json;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Friends] Invalid preloaded friend data: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Single-use take: returns the staged friends only when the staged id equals userId. Every
        /// path clears the staged data, so a mismatched or failed take also discards it. Example:
        /// data is staged for user 7 and a take for user 9 arrives; it returns false and the user 7
        /// data is gone.
        /// </summary>
        private static bool TryTakePreloadedFriends(int userId, out List<Friend> friends)
        {
            friends = null;
            // preloadedFriendsUserId is 0 when nothing is staged. The only caller passes a
            // positive userId, so an empty stage always fails here.
            if (preloadedFriendsUserId != userId)
            {
                preloadedFriendsUserId = 0;
                preloadedFriendsJson = null;
                return false;
            }

            try
            {
                // The string passed the same parse when it was staged, so this normally succeeds;
                // the catch still covers a failure.
                FriendsList list = JsonUtility.FromJson<FriendsList>(preloadedFriendsJson);
                friends = list != null ? list.friends : null;
                return friends != null;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Friends] Failed to apply preloaded friend data: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs after the return value has been computed, so the staged entry is consumed
                // whether parsing succeeded, returned null or threw.
                preloadedFriendsUserId = 0;
                preloadedFriendsJson = null;
            }
        }

        /// <summary>Восстановить обработчики статуса на карточках при открытии панели.</summary>
        public void RebindAllFriendCards()
        {
            RefreshExistingFriendCards();
        }

        /// <summary>
        /// Resets everything tied to the current account. It marks nothing as loaded and bumps
        /// _accountGeneration so an in-flight LoadFriendsList drops its response. It also forces
        /// the next load past the freshness window, empties the friend list and both image caches,
        /// closes popups, and destroys all cards before showing the empty state with zero counters.
        /// </summary>
        public void ClearForAccountSwitch()
        {
            _loadedForUserId = 0;
            // LoadFriendsList compares this against its captured value after the HTTP response; a
            // difference means the account changed mid-request.
            _accountGeneration++;
            // A time far in the past, so Time.unscaledTime - _lastLoadTime exceeds
            // FriendsBackgroundRefreshSec on the next check.
            _lastLoadTime = -999f;
            currentFriends.Clear();
            avatarCache.Clear();
            miniProfileBackgroundCache.Clear();
            _deferFriendsUiRebuild = false;
            CloseFriendPopups();
            ClearFriendsListUi();
            UpdateFriendsCounters(0);
            if (noFriendsText != null)
            {
                noFriendsText.gameObject.SetActive(true);
            }
            Debug.Log("[Friends] Локальный список друзей очищен.");
        }

        public void OpenPrivateChatWithFriend(int friendId)
        {
            // Non-positive ids and a missing Menu singleton end the call. Otherwise the messages
            // panel is shown before the chat with the peer is opened.
            if (friendId <= 0 || Menu.Instance == null)
            {
                return;
            }

            Menu.Instance.ShowMessagesPanel();
            Menu.Instance.OpenPrivateChatWith(friendId);
        }

        /// <summary>
        /// Matches the panel to whoever is signed in. With no user, everything is cleared. For the
        /// same user with friends already loaded, cards are only repaired: a full rebuild if card
        /// counts no longer match, otherwise an in-place refresh. Any other case clears and starts
        /// a fresh load. Example: switching from user 5 to user 8 takes the last branch and loads
        /// for user 8.
        /// </summary>
        public void RefreshForCurrentSession()
        {
            int sessionUserId = SessionManager.ResolveUserId();
            if (sessionUserId <= 0)
            {
                ClearForAccountSwitch();
                return;
            }

            if (sessionUserId == _loadedForUserId && currentFriends.Count > 0)
            {
                if (NeedsFriendsUiRebuild())
                {
                    SyncFriendsListUi(true);
                    return;
                }
                RefreshExistingFriendCards();
                return;
            }

            // The old list and cards are cleared before the load coroutine starts, so they are
            // gone while the request runs.
            _loadedForUserId = 0;
            ClearForAccountSwitch();
            StartCoroutine(LoadFriendsList());
        }

        /// <summary>
        /// Карточки уже были уничтожены — данные на месте, но список нужно достроить.
        /// </summary>
        public bool NeedsFriendsUiRebuild()
        {
            // With no primary container this reports true, but SyncFriendsListUi then returns at
            // once because it checks the same container.
            if (friendsListContainer == null)
            {
                return true;
            }

            // Only active FriendCard children are counted, so cards hidden while waiting for
            // Destroy are ignored. Example: 12 friends but 11 active cards in the primary list
            // gives true, which triggers a rebuild.
            int expected = currentFriends?.Count ?? 0;
            if (CountFriendCardsInContainer(friendsListContainer) != expected)
            {
                return true;
            }

            // The second container is optional; when it is absent, only the primary count decides.
            return friendsListContainer2 != null
                && CountFriendCardsInContainer(friendsListContainer2) != expected;
        }

        /// <summary>
        /// Called when the panel opens. It skips while a load runs, because that load shows its own
        /// result, and defers when both lists are hidden. With friends cached, it repairs the cards
        /// and starts a background reload without rebuilding when the last load is over 60 seconds
        /// old. With nothing cached, it runs a full load.
        /// </summary>
        public void EnsureFriendsPanelOpen()
        {
            if (_loadInProgress)
            {
                return;
            }

            if (AreFriendListContainersInactive())
            {
                _deferFriendsUiRebuild = true;
                return;
            }

            if (currentFriends.Count > 0)
            {
                if (NeedsFriendsUiRebuild())
                {
                    SyncFriendsListUi(true);
                }
                else
                {
                    RefreshExistingFriendCards();
                }

                if (Time.unscaledTime - _lastLoadTime > FriendsBackgroundRefreshSec)
                {
                    StartCoroutine(LoadFriendsList(rebuildUi: false));
                }

                return;
            }

            StartCoroutine(LoadFriendsList());
        }

        private void ClearFriendsListUi()
        {
            // The no-friends label is passed as preserved only for the primary list, where it may
            // sit beside the cards.
            GameObject preservedNoFriends = noFriendsText != null ? noFriendsText.gameObject : null;
            DestroyFriendCardsInContainer(friendsListContainer, preservedNoFriends);
            DestroyFriendCardsInContainer(friendsListContainer2, null);
        }

        /// <summary>
        /// Children are first copied into a list, so the Destroy loop walks a fixed snapshot. Only
        /// FriendCard children are destroyed. Each card is deactivated first because Destroy takes
        /// effect at the end of the frame, and the active-only checks in
        /// CountFriendCardsInContainer and HasFriendCardInContainer must ignore it at once.
        /// </summary>
        private static void DestroyFriendCardsInContainer(Transform container, GameObject preservedNoFriends)
        {
            if (container == null)
            {
                return;
            }

            List<Transform> children = new List<Transform>();
            foreach (Transform child in container)
            {
                children.Add(child);
            }

            for (int i = 0; i < children.Count; i++)
            {
                Transform child = children[i];
                if (child == null)
                {
                    continue;
                }

                if (preservedNoFriends != null && child.gameObject == preservedNoFriends)
                {
                    continue;
                }

                if (child.GetComponent<FriendCard>() != null)
                {
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject);
                }
            }
        }

        // Событие добавления друга
        public event System.Action<Friend> OnFriendAdded;

        // Метод для получения текущамаго списка друзей
        public List<Friend> GetCurrentFriends()
        {
            // Returns a shallow copy: callers can change the list without touching currentFriends,
            // but the Friend objects themselves are shared.
            return new List<Friend>(currentFriends);
        }

        // Метод для добавления друга в current list и вызова события
        public void OnFriendAddedInternal(int friendId, string nickname, string avatarUrl, bool isDev)
        {
            // Goes through the realtime path, so an id that is already known is updated in place
            // rather than added twice.
            AddOrUpdateFriendRealtime(new FriendsRealtimeBridge.FriendAddedEvent
            {
                FriendId = friendId,
                Nickname = nickname,
                AvatarUrl = avatarUrl,
                IsDeveloper = isDev
            });
        }

        /// <summary>Экземпляр FriendsController для отложенных обновлений списка (WebSocket вне панели).</summary>
        public static FriendsController Instance { get; private set; }

        /// <summary>
        /// SubscribeStatusUpdates is tried again in OnEnable, because PlayerStatusManager.Instance
        /// may still be null at this point and the flag then stays false.
        /// </summary>
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }

            SubscribeRealtimeBridge();
            SubscribeStatusUpdates();
        }

        /// <summary>
        /// Instance is released only by the object that holds it, so destroying a second copy
        /// leaves the registered instance in place.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            UnsubscribeRealtimeBridge();
            UnsubscribeStatusUpdates();
        }

        /// <summary>
        /// Registers ApplyPendingRealtimeFriends with the bridge, then asks Menu to flush any
        /// realtime friend events it buffered, passing this controller.
        /// </summary>
        void SubscribeRealtimeBridge()
        {
            if (_realtimeSubscribed)
            {
                return;
            }

            _realtimeSubscribed = true;
            FriendsRealtimeBridge.RegisterFriendsSubscriber(ApplyPendingRealtimeFriends);

            if (Menu.Instance != null)
            {
                Menu.Instance.FlushPendingRealtimeFriends(this);
            }
        }

        void SubscribeStatusUpdates()
        {
            // When PlayerStatusManager.Instance is missing, the flag stays false so a later call
            // from OnEnable can still subscribe.
            if (_statusUpdatesSubscribed || PlayerStatusManager.Instance == null)
            {
                return;
            }

            _statusUpdatesSubscribed = true;
            PlayerStatusManager.Instance.OnPlayerStatusUpdated += OnPlayerStatusUpdated;
        }

        void UnsubscribeStatusUpdates()
        {
            if (!_statusUpdatesSubscribed || PlayerStatusManager.Instance == null)
            {
                return;
            }

            PlayerStatusManager.Instance.OnPlayerStatusUpdated -= OnPlayerStatusUpdated;
            _statusUpdatesSubscribed = false;
        }

        /// <summary>
        /// Reacts only to status changes of friends in currentFriends. It updates that friend's
        /// card in both lists, recounts online friends and re-sorts so the status order holds. The
        /// status argument itself is unused; values are read back from PlayerStatusManager.
        /// </summary>
        void OnPlayerStatusUpdated(int userId, string status)
        {
            if (userId <= 0)
            {
                return;
            }

            Friend trackedFriend = currentFriends.Find(item => item != null && item.id == userId);
            if (trackedFriend == null)
            {
                return;
            }

            RefreshCardInContainer(friendsListContainer, trackedFriend);
            RefreshCardInContainer(friendsListContainer2, trackedFriend);
            UpdateFriendsCounters(currentFriends.Count);
            SortFriendCardsInContainers();
        }

        void UnsubscribeRealtimeBridge()
        {
            if (!_realtimeSubscribed)
            {
                return;
            }

            _realtimeSubscribed = false;
        }

        /// <summary>
        /// Bridge callback: with no cached friends it runs a full load; otherwise it pushes the
        /// current list to the UI, which is deferred if both containers are inactive.
        /// </summary>
        void ApplyPendingRealtimeFriends()
        {
            if (currentFriends.Count == 0)
            {
                StartCoroutine(LoadFriendsList());
                return;
            }

            SyncFriendsListUi();
        }

        /// <summary>
        /// force skips both the freshness shortcut and the preloaded data. If a load is already
        /// running, this call waits for it and then rebuilds the UI from that result instead of
        /// fetching again.
        /// </summary>
        public void RequestFriendsRefresh()
        {
            StartCoroutine(LoadFriendsList(force: true));
        }

        /// <summary>
        /// Pushes currentFriends to the cards. With forceRebuild, it always rebuilds, and an empty
        /// list triggers a load instead. Without it, hidden containers only get counters and the
        /// empty state updated, and the rebuild is flagged for later.
        /// </summary>
        public void SyncFriendsListUi(bool forceRebuild = false)
        {
            // Returns early when the primary container is missing, even if the second one exists.
            if (friendsListContainer == null)
            {
                return;
            }

            if (forceRebuild)
            {
                if (currentFriends == null || currentFriends.Count == 0)
                {
                    StartCoroutine(LoadFriendsList());
                    return;
                }
            }

            if (!forceRebuild && AreFriendListContainersInactive())
            {
                _deferFriendsUiRebuild = true;
                UpdateFriendsCounters(currentFriends?.Count ?? 0);
                if (noFriendsText != null)
                {
                    noFriendsText.gameObject.SetActive(currentFriends == null || currentFriends.Count == 0);
                }

                return;
            }

            _deferFriendsUiRebuild = false;
            // ShowFriends destroys and recreates every card in both containers.
            ShowFriends(currentFriends ?? new List<Friend>());
        }

        /// <summary>
        /// Looks only at active children, so a card deactivated for destruction does not count as
        /// present.
        /// </summary>
        private static bool HasFriendCardInContainer(Transform container, int friendId)
        {
            if (container == null || friendId <= 0)
            {
                return false;
            }

            foreach (Transform child in container)
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }

                FriendCard card = child.GetComponent<FriendCard>();
                if (card != null && card.FriendId == friendId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Activates a freshly created card if it came out inactive, because every card query in
        /// this class skips inactive children.
        /// </summary>
        private static void EnsureCardActive(GameObject go)
        {
            if (go != null && !go.activeSelf)
            {
                go.SetActive(true);
            }
        }

        /// <summary>
        /// Добавить или обновить друга из realtime-события без полного перезапроса списка.
        /// </summary>
        public void AddOrUpdateFriendRealtime(FriendsRealtimeBridge.FriendAddedEvent evt)
        {
            // Non-positive ids are ignored. For a known friend, only non-empty event fields
            // overwrite stored values, except isDeveloper, which always takes the event value.
            // Only that friend's cards are then refreshed and re-sorted.
            if (evt.FriendId <= 0)
            {
                return;
            }

            Debug.Log($"[Friends] ➕ Realtime friend added: {evt.FriendId} ({evt.Nickname})");

            Friend existing = currentFriends.Find(f => f != null && f.id == evt.FriendId);
            if (existing != null)
            {
                if (!string.IsNullOrEmpty(evt.Nickname))
                {
                    existing.nickname = evt.Nickname;
                }

                if (!string.IsNullOrEmpty(evt.AvatarUrl))
                {
                    existing.avatarUrl = evt.AvatarUrl;
                }

                existing.isDeveloper = evt.IsDeveloper;
                if (!string.IsNullOrEmpty(evt.MiniProfileBackgroundUrl))
                {
                    existing.miniProfileBackgroundUrl = evt.MiniProfileBackgroundUrl;
                }

                if (!string.IsNullOrEmpty(evt.FonMiniOn))
                {
                    existing.fonMINIOn = evt.FonMiniOn;
                }

                RefreshFriendCardUi(evt.FriendId);
                return;
            }

            // Defaults for a new friend: a missing nickname becomes Player_<id>, null URLs become
            // empty strings, and fonMINIOn becomes "0", so no mini background is loaded. Example:
            // an event with id 15 and no nickname yields Player_15.
            Friend newFriend = new Friend
            {
                id = evt.FriendId,
                nickname = string.IsNullOrEmpty(evt.Nickname) ? $"Player_{evt.FriendId}" : evt.Nickname,
                avatarUrl = evt.AvatarUrl ?? string.Empty,
                isDeveloper = evt.IsDeveloper,
                miniProfileBackgroundUrl = evt.MiniProfileBackgroundUrl ?? string.Empty,
                fonMINIOn = string.IsNullOrEmpty(evt.FonMiniOn) ? "0" : evt.FonMiniOn
            };

            currentFriends.Add(newFriend);
            // Subscribers are notified after the friend is already in currentFriends.
            OnFriendAdded?.Invoke(newFriend);

            // Добавляем карточку без пересборки всего списка
            AddFriendCardRealtime(newFriend);

            // Also makes sure a private chat entry exists for the new friend when Menu is present.
            Menu.Instance?.EnsurePrivateChatCardForPeer(evt.FriendId, newFriend.nickname, newFriend.avatarUrl);

            if (PlayerStatusManager.Instance != null)
            {
                // Requests only the new friend's status; the resulting status event re-sorts its
                // card through OnPlayerStatusUpdated.
                PlayerStatusManager.Instance.RequestFriendsStatusUpdate(new[] { evt.FriendId });
            }
        }

        /// <summary>
        /// Retries the subscriptions and applies localization. It then replays a rebuild that was
        /// deferred while the containers were hidden. With zero friends the flag is left set.
        /// </summary>
        void OnEnable()
        {
            SubscribeRealtimeBridge();
            SubscribeStatusUpdates();
            GameLocalization.ApplyTo(gameObject);

            if (_deferFriendsUiRebuild && currentFriends.Count > 0)
            {
                _deferFriendsUiRebuild = false;
                if (NeedsFriendsUiRebuild())
                {
                    SyncFriendsListUi(true);
                }
                else
                {
                    RefreshExistingFriendCards();
                }

                return;
            }
        }

        /// <summary>
        /// Counts active FriendCard children only; other children, such as the no-friends label,
        /// are ignored.
        /// </summary>
        private static int CountFriendCardsInContainer(Transform container)
        {
            if (container == null)
            {
                return 0;
            }

            int count = 0;
            foreach (Transform child in container)
            {
                if (child.gameObject.activeSelf && child.GetComponent<FriendCard>() != null)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// True only when neither list is active in the hierarchy, with a missing container
        /// counting as inactive. One visible list is enough for UI updates to happen directly.
        /// </summary>
        bool AreFriendListContainersInactive()
        {
            bool containerInactive = friendsListContainer == null
                || !friendsListContainer.gameObject.activeInHierarchy;
            bool container2Inactive = friendsListContainer2 == null
                || !friendsListContainer2.gameObject.activeInHierarchy;
            return containerInactive && container2Inactive;
        }

        /// <summary>
        /// Runs the first session refresh, starts the endless periodic reload, wires the search
        /// button and prepares the popup blocker.
        /// </summary>
        void Start()
        {
            SubscribeRealtimeBridge();
            RefreshForCurrentSession();

            StartCoroutine(UpdateFriendsListPeriodically());

    
            if (searchFriendButton != null)
                searchFriendButton.onClick.AddListener(OnSearchFriendButtonClicked);

            if (popupBlocker != null)
            {
                popupBlocker.gameObject.SetActive(false);
                popupBlocker.color = new Color(0, 0, 0, 0);
                // Adds a Button so a tap on the blocker destroys every popup under popupCanvas and
                // hides the blocker. popupCanvas must be assigned by the time the blocker is
                // clicked.
                var btn = popupBlocker.gameObject.AddComponent<Button>();
                btn.onClick.AddListener(() =>
                {
                    foreach (var popup in popupCanvas.GetComponentsInChildren<FriendPopupMenu>())
                        Destroy(popup.gameObject);
                    popupBlocker.gameObject.SetActive(false);
                });
            }

        }

        // Обновление списка друзей: каждые 300 секунд при готовом WebSocket, иначе каждые 30 секунд
        public IEnumerator UpdateFriendsListPeriodically()
        {
            // The WebSocket state is read before each wait, so the interval follows the state when
            // the wait begins. A reload runs only when the socket was not ready and no deletion
            // happened within DELETION_COOLDOWN. With a ready socket this loop only waits, 300
            // seconds at a time. Example: socket down and last deletion 1 s ago means this cycle
            // is skipped and retried 30 s later.
            while (true)
            {
                bool wsOk = PlayerStatusManager.Instance != null
                    && PlayerStatusManager.Instance.webSocketClient?.IsReadyToSend == true;
                yield return new WaitForSeconds(wsOk ? 300f : 30f);
                if (!wsOk && Time.time - lastDeletionTime > DELETION_COOLDOWN)
                {
                    // Waits for the load to finish, so loads started by this loop never overlap
                    // each other. rebuildUi false lets an unchanged id set be merged into the
                    // existing cards.
                    yield return StartCoroutine(LoadFriendsList(rebuildUi: false));
                }
            }
        }

        /// <summary>
        /// Freshness window in unscaled seconds. A load younger than this is not repeated unless
        /// forced, and EnsureFriendsPanelOpen starts a background reload once it has passed.
        /// </summary>
        private const float FriendsBackgroundRefreshSec = 60f;

        /// <summary>
        /// True while a network fetch runs; other LoadFriendsList calls wait on it, and
        /// EnsureFriendsPanelOpen returns early.
        /// </summary>
        private bool _loadInProgress;
        /// <summary>
        /// User id that currentFriends belongs to; 0 means nothing is loaded.
        /// </summary>
        private int _loadedForUserId;
        private int _accountGeneration;
        private float _lastLoadTime = -999f;

        /// <summary>
        /// Avatar textures by friend id, filled after downloads and reused when cards are
        /// recreated; cleared on account switch.
        /// </summary>
        private Dictionary<int, Texture2D> avatarCache = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Mini profile background sprites by friend id, reused for friends whose fonMINIOn is "1".
        /// </summary>
        private Dictionary<int, Sprite> miniProfileBackgroundCache = new Dictionary<int, Sprite>();
        private List<Friend> currentFriends = new List<Friend>();

        /// <summary>
        /// Loads the signed-in user's friends, trying each option in turn. It waits for a running
        /// load and reuses its result, or returns the cached list when it belongs to the same user
        /// and is under 60 s old. Next it tries the staged preloaded data, and only then fetches
        /// from the API. Only the fetch sets _loadInProgress, and the finally block clears it on
        /// every exit, including yield break.
        /// </summary>
        public IEnumerator LoadFriendsList(bool rebuildUi = true, bool force = false)
        {
            if (_loadInProgress)
            {
                while (_loadInProgress)
                {
                    yield return null;
                }

                // The other load already put its result in currentFriends, so this caller only
                // rebuilds the cards, and only if asked.
                if (rebuildUi)
                {
                    SyncFriendsListUi(true);
                }

                yield break;
            }

            int currentUserId = SessionManager.ResolveUserId();
            // Falls back to the profile's id when the session has none.
            if (currentUserId <= 0 && ProfileManager.instance != null)
            {
                currentUserId = ProfileManager.instance.userId;
            }

            // Skipped when force is set or the list belongs to another user. Example: a load at
            // t=100 for user 3, then a call at t=130, takes this shortcut; a call at t=170 goes on
            // to load.
            if (!force && currentUserId > 0 && currentUserId == _loadedForUserId
                && currentFriends.Count > 0
                && Time.unscaledTime - _lastLoadTime < FriendsBackgroundRefreshSec)
            {
                if (rebuildUi)
                {
                    SyncFriendsListUi(true);
                }

                yield break;
            }

            // Preloaded data replaces the list without a request and counts as a fresh load for
            // the freshness window.
            if (!force && currentUserId > 0 && TryTakePreloadedFriends(currentUserId, out List<Friend> preloadedFriends))
            {
                currentFriends = preloadedFriends;
                _loadedForUserId = currentUserId;
                _lastLoadTime = Time.unscaledTime;

                if (currentFriends.Count > 0)
                {
                    ShowFriends(currentFriends);
                    if (PlayerStatusManager.Instance != null)
                    {
                        PlayerStatusManager.Instance.RequestFriendsStatusUpdate(
                            currentFriends.Where(friend => friend != null).Select(friend => friend.id));
                    }
                }
                else
                {
                    if (noFriendsText != null)
                    {
                        noFriendsText.gameObject.SetActive(true);
                    }

                    ClearFriendsListUi();
                    UpdateFriendsCounters(0);
                }

                yield break;
            }

            // Set only after the shortcuts, so those quick paths never make other callers wait.
            _loadInProgress = true;
            try
            {
                // Polls once per frame until the session or profile supplies an id; the loop has
                // no timeout.
                while (currentUserId <= 0)
                {
                    currentUserId = SessionManager.ResolveUserId();
                    if (currentUserId <= 0 && ProfileManager.instance != null)
                    {
                        currentUserId = ProfileManager.instance.userId;
                    }

                    if (currentUserId <= 0)
                    {
                        Debug.Log("[Friends] Ожидаем userId (SessionManager / ProfileManager)...");
                        yield return null;
                    }
                }

                Debug.Log($"[Friends] Загрузка списка друзей для userId={currentUserId}");

                // Ids known before the request. Friends added by realtime events while it runs are
                // the ones missing from this set.
                HashSet<int> friendIdsAtLoadStart = new HashSet<int>(
                    currentFriends.Where(friend => friend != null).Select(friend => friend.id));

                // Captures the account generation; ClearForAccountSwitch bumps it, and a mismatch
                // after the response drops the result.
                int accountGeneration = _accountGeneration;
                string friendsUrl = $"{ApiBaseUrl}/api/friends";
                using (UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(friendsUrl, "GET", currentUserId))
                {
                    yield return www.SendWebRequest();
                    if (accountGeneration != _accountGeneration)
                    {
                        yield break;
                    }

                    if (www.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError($"Ошибка загрузки списка друзей: {www.error}");
                        Menu.ShowOperationError("Друзья", "Не удалось загрузить список друзей.");
                        yield break;
                    }

                    string json = www.downloadHandler.text;
                    // Strips a leading byte order mark (U+FEFF) before parsing.
                    if (!string.IsNullOrEmpty(json) && json.Length > 0 && json[0] == '\uFEFF')
                    {
                        json = json.Substring(1);
                    }

                    FriendsList friendsList = null;
                    try
                    {
                        // A null result or a null friends array is treated as an empty list below.
                        friendsList = JsonUtility.FromJson<FriendsList>(json);
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"Ошибка парсинга JSON: {ex.Message}");
                        Menu.ShowOperationError("Друзья", "Не удалось обработать список друзей.");
                        yield break;
                    }

                    List<Friend> serverFriends = friendsList != null && friendsList.friends != null
                        ? new List<Friend>(friendsList.friends)
                        : new List<Friend>();

                    // Не терять друга, добавленного realtime-событием во время HTTP-запроса
                    foreach (Friend friend in currentFriends)
                    {
                        // Keeps realtime additions made during the request that the server
                        // response does not yet include. Friends known before the request follow
                        // the server's answer, so server-side removals still take effect. Example:
                        // the list was {1,2}, realtime added 5, and the server returns {1,2}; the
                        // result is {1,2,5}.
                        if (friend == null || friendIdsAtLoadStart.Contains(friend.id))
                        {
                            continue;
                        }

                        if (!serverFriends.Exists(candidate => candidate != null && candidate.id == friend.id))
                        {
                            serverFriends.Add(friend);
                        }
                    }

                    // An empty result clears the list and the cards, yet still counts as a
                    // completed load, so the freshness shortcut applies to it.
                    if (serverFriends.Count == 0)
                    {
                        if (noFriendsText != null)
                        {
                            noFriendsText.gameObject.SetActive(true);
                        }

                        currentFriends.Clear();
                        ClearFriendsListUi();
                        if (friendsCountText != null)
                        {
                            friendsCountText.text = GameLocalization.Translate("Друзей: 0 / 0 онлайн");
                        }

                        UpdateFriendsCounters(0);

                        _loadedForUserId = currentUserId;
                        _lastLoadTime = Time.unscaledTime;
                        Debug.Log("[Friends] Список пуст (сервер вернул null/пусто).");
                    }
                    else
                    {
                        // When a background load returns the same id set, fields are merged into
                        // the existing objects and the cards are updated in place instead of
                        // recreated. A different id set, or rebuildUi true, replaces the list and
                        // rebuilds all cards.
                        if (!rebuildUi && FriendListMatchesById(currentFriends, serverFriends))
                        {
                            MergeFriendData(currentFriends, serverFriends);
                            RefreshExistingFriendCards();
                        }
                        else
                        {
                            currentFriends = serverFriends;
                            ShowFriends(currentFriends);
                            _deferFriendsUiRebuild = false;
                            Debug.Log($"[Friends] Загружено {currentFriends.Count} друзей.");
                        }

                        _loadedForUserId = currentUserId;
                        _lastLoadTime = Time.unscaledTime;

                        // Requests statuses for all friends; the resulting status events re-sort
                        // the cards.
                        if (PlayerStatusManager.Instance != null)
                        {
                            IEnumerable<int> friendIds = currentFriends.Where(f => f != null).Select(f => f.id);
                            PlayerStatusManager.Instance.RequestFriendsStatusUpdate(friendIds);
                        }
                    }
                }
            }
            finally
            {
                _loadInProgress = false;
            }
        }

        /// <summary>
        /// Filters by case-insensitive nickname substring or by the digits of the id, and an empty
        /// box shows everyone. Example: "12" matches nickname "Max12" and id 4120. Only the cards
        /// change while currentFriends stays whole, so card counts then differ from the list and
        /// NeedsFriendsUiRebuild reports true.
        /// </summary>
        private void OnSearchFriendButtonClicked()
        {
            string searchText = searchFriendInputField != null
                ? searchFriendInputField.text.Trim().ToLowerInvariant()
                : "";
            List<Friend> filtered;
            if (string.IsNullOrEmpty(searchText))
                filtered = currentFriends;
            else
            {
                filtered = currentFriends.FindAll(f =>
                    (!string.IsNullOrEmpty(f.nickname) && f.nickname.ToLowerInvariant().Contains(searchText)) ||
                    f.id.ToString().Contains(searchText));
            }

            ShowFriends(filtered);
        }

        /// <summary>
        /// True while ShowFriends runs, so AddFriendToScrollView always creates a new card instead
        /// of looking for an existing one.
        /// </summary>
        private bool _rebuildingFriendsList;

        public void ScrollFriendsListToTop()
        {
            ScrollContainerToTop(friendsListContainer);
            ScrollContainerToTop(friendsListContainer2);
        }

        /// <summary>
        /// Uses the nearest ScrollRect above the container. Canvases are updated first so the
        /// position applies to the current layout, and 1 means the top.
        /// </summary>
        private static void ScrollContainerToTop(Transform container)
        {
            if (container == null)
            {
                return;
            }

            ScrollRect scrollRect = container.GetComponentInParent<ScrollRect>();
            if (scrollRect == null)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            scrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Full rebuild of both lists from friendsToShow. It closes popups, destroys all cards and
        /// creates new ones ordered by status priority, then nickname. It also counts online and
        /// afk friends, writes the counters from the shown list and re-sorts. Counters follow
        /// friendsToShow, so a search result shows its own total.
        /// </summary>
        private void ShowFriends(List<Friend> friendsToShow)
        {
            CloseFriendPopups();

            _rebuildingFriendsList = true;
            DestroyFriendCardsInContainer(friendsListContainer, null);
            DestroyFriendCardsInContainer(friendsListContainer2, null);

            // Without PlayerStatusManager every friend gets priority 2, so order falls back to
            // nickname alone. The later SortFriendCardsInContainers adds case-insensitive names
            // and ids as tie-breakers.
            var sorted = friendsToShow
                .OrderBy(f => PlayerStatusManager.Instance != null
                    ? PlayerStatusManager.Instance.GetStatusSortPriority(PlayerStatusManager.Instance.GetPlayerStatus(f.id))
                    : 2)
                .ThenBy(f => f.nickname)
                .ToList();

            int onlineCount = 0;

            foreach (var friend in sorted)
            {
                if (PlayerStatusManager.Instance != null)
                {
                    string rawStatus = PlayerStatusManager.Instance.GetPlayerStatus(friend.id);
                    string baseStatus = PlayerStatusManager.Instance.ExtractBaseStatus(rawStatus);
                    // A base status of "afk" also counts toward the online figure.
                    if (baseStatus == "online" || baseStatus == "afk")
                        onlineCount++;
                }

                AddFriendToScrollView(friend, friendsListContainer);
                AddFriendToScrollView(friend, friendsListContainer2);
            }

            Debug.Log($"[Friends] Обновился список: {friendsToShow.Count} всего, {onlineCount} онлайн");
            UpdateFriendsCounters(friendsToShow.Count, onlineCount);
            SortFriendCardsInContainers();
            _rebuildingFriendsList = false;
        }

        // Обновление счетчиков друзей
        private void UpdateFriendsCounters(int totalCount, int onlineCount = -1)
        {
            // An onlineCount of -1 means recount from currentFriends rather than from the list
            // being shown; the recount stays 0 when PlayerStatusManager is missing. Example:
            // UpdateFriendsCounters(10) with 3 online and 1 afk friend displays 10 with 4 online.
            if (onlineCount < 0)
            {
                onlineCount = 0;
                if (PlayerStatusManager.Instance != null)
                {
                    foreach (var friend in currentFriends)
                    {
                        if (friend == null)
                        {
                            continue;
                        }

                        string rawStatus = PlayerStatusManager.Instance.GetPlayerStatus(friend.id);
                        string baseStatus = PlayerStatusManager.Instance.ExtractBaseStatus(rawStatus);
                        if (baseStatus == "online" || baseStatus == "afk")
                        {
                            onlineCount++;
                        }
                    }
                }
            }

            if (friendsCountText != null)
            {
                // The whole string, color tag included, goes through GameLocalization.Translate.
                friendsCountText.text = GameLocalization.Translate($"Друзей: {totalCount} / <color=#8EAF39FF>{onlineCount} онлайн</color>");
            }
            if (onlineFriendsCountText2 != null)
            {
                onlineFriendsCountText2.text = GameLocalization.Translate($"Друзей: {totalCount} / <color=#8EAF39FF>{onlineCount} онлайн</color>");
            }
            if (noFriendsText != null)
            {
                noFriendsText.gameObject.SetActive(totalCount == 0);
            }
            if (noFriendsView2 != null)
            {
                noFriendsView2.SetActive(totalCount == 0);
            }
        }

        /// <summary>
        /// True only when both lists have the same size and exactly the same ids, in any order. A
        /// null entry in incoming, or an id repeated in it, makes Remove fail and returns false.
        /// Example: current {1,2,3} with incoming {3,1,2} gives true; incoming {1,2,4} returns
        /// false at 4.
        /// </summary>
        private static bool FriendListMatchesById(List<Friend> current, List<Friend> incoming)
        {
            if (current == null || incoming == null)
            {
                return false;
            }

            if (current.Count != incoming.Count)
            {
                return false;
            }

            HashSet<int> ids = new HashSet<int>(current.Where(f => f != null).Select(f => f.id));
            foreach (Friend friend in incoming)
            {
                if (friend == null || !ids.Remove(friend.id))
                {
                    return false;
                }
            }

            return ids.Count == 0;
        }

        /// <summary>
        /// Copies the server's fields onto matching existing objects, so the Friend references
        /// already held stay the same. Source entries with no match in target are ignored. Unlike
        /// the realtime update, this also copies fonMINI_url and avatar_version.
        /// </summary>
        private static void MergeFriendData(List<Friend> target, List<Friend> source)
        {
            for (int i = 0; i < source.Count; i++)
            {
                Friend src = source[i];
                if (src == null)
                {
                    continue;
                }

                Friend dst = target.Find(f => f != null && f.id == src.id);
                if (dst == null)
                {
                    continue;
                }

                dst.nickname = src.nickname;
                dst.avatarUrl = src.avatarUrl;
                dst.isDeveloper = src.isDeveloper;
                dst.miniProfileBackgroundUrl = src.miniProfileBackgroundUrl;
                dst.fonMINIOn = src.fonMINIOn;
                dst.fonMINI_url = src.fonMINI_url;
                dst.avatar_version = src.avatar_version;
            }
        }

        /// <summary>
        /// Updates the existing cards from currentFriends without recreating them, then recounts
        /// and re-sorts.
        /// </summary>
        private void RefreshExistingFriendCards()
        {
            RefreshCardsInContainer(friendsListContainer);
            RefreshCardsInContainer(friendsListContainer2);
            UpdateFriendsCounters(currentFriends.Count);
            SortFriendCardsInContainers();
        }

        private void RefreshFriendCardUi(int friendId)
        {
            Friend updatedFriend = currentFriends.Find(f => f != null && f.id == friendId);
            if (updatedFriend == null)
            {
                return;
            }

            RefreshCardInContainer(friendsListContainer, updatedFriend);
            RefreshCardInContainer(friendsListContainer2, updatedFriend);
            UpdateFriendsCounters(currentFriends.Count);
            SortFriendCardsInContainers();
        }

        private void SortFriendCardsInContainers()
        {
            SortFriendCardsInContainer(friendsListContainer);
            SortFriendCardsInContainer(friendsListContainer2);
        }

        /// <summary>
        /// Sorts active cards by status priority, then by visible nickname ignoring case, then by
        /// id. Only cards whose position differs are moved. Cards end up at sibling positions 0 to
        /// n-1, so any other children are placed after them.
        /// </summary>
        private static void SortFriendCardsInContainer(Transform container)
        {
            if (container == null || PlayerStatusManager.Instance == null)
            {
                return;
            }

            PlayerStatusManager statusManager = PlayerStatusManager.Instance;
            List<FriendCard> cards = new List<FriendCard>();
            foreach (Transform child in container)
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }

                FriendCard card = child.GetComponent<FriendCard>();
                if (card != null)
                {
                    cards.Add(card);
                }
            }

            cards.Sort((left, right) =>
            {
                // Status is read from the manager at sort time, not stored on the card.
                int leftPriority = statusManager.GetStatusSortPriority(
                    statusManager.GetPlayerStatus(left.FriendId));
                int rightPriority = statusManager.GetStatusSortPriority(
                    statusManager.GetPlayerStatus(right.FriendId));
                int priorityCompare = leftPriority.CompareTo(rightPriority);
                if (priorityCompare != 0)
                {
                    return priorityCompare;
                }

                string leftName = left.nicknameText != null ? left.nicknameText.text : string.Empty;
                string rightName = right.nicknameText != null ? right.nicknameText.text : string.Empty;
                int nameCompare = string.Compare(
                    leftName,
                    rightName,
                    StringComparison.OrdinalIgnoreCase);
                if (nameCompare != 0)
                {
                    return nameCompare;
                }

                return left.FriendId.CompareTo(right.FriendId);
            });

            for (int index = 0; index < cards.Count; index++)
            {
                if (cards[index].transform.GetSiblingIndex() != index)
                {
                    cards[index].transform.SetSiblingIndex(index);
                }
            }
        }

        /// <summary>
        /// Cards with a matching friend get that friend's data reapplied; cards without one only
        /// update their status.
        /// </summary>
        private void RefreshCardsInContainer(Transform container)
        {
            if (container == null)
            {
                return;
            }

            foreach (Transform child in container)
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }

                FriendCard card = child.GetComponent<FriendCard>();
                if (card == null)
                {
                    continue;
                }

                Friend source = currentFriends.Find(f => f != null && f.id == card.FriendId);
                if (source != null)
                {
                    card.ApplyFriendDataInPlace(source);
                }
                else
                {
                    card.UpdateStatus();
                }
            }
        }

        /// <summary>
        /// Updates only the first active card that matches the friend.
        /// </summary>
        private void RefreshCardInContainer(Transform container, Friend friend)
        {
            if (container == null || friend == null)
            {
                return;
            }

            foreach (Transform child in container)
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }

                FriendCard card = child.GetComponent<FriendCard>();
                if (card != null && card.FriendId == friend.id)
                {
                    card.ApplyFriendDataInPlace(friend);
                    return;
                }
            }
        }

        /// <summary>
        /// Добавить одну карточку в активный контейнер без пересборки всего списка.
        /// </summary>
        private void AddFriendCardRealtime(Friend friend)
        {
            // Adds cards for one friend without touching the others.
            if (friend == null)
            {
                return;
            }

            // With both containers hidden, the cards are deferred. Counters still update from
            // currentFriends, which already includes the friend.
            if (AreFriendListContainersInactive())
            {
                _deferFriendsUiRebuild = true;
                if (noFriendsText != null)
                {
                    noFriendsText.gameObject.SetActive(false);
                }

                UpdateFriendsCounters(currentFriends.Count);
                return;
            }

            // AddFriendToScrollView first looks for an existing active card, so a repeated event
            // refreshes the card instead of duplicating it.
            AddFriendToScrollView(friend, friendsListContainer);
            AddFriendToScrollView(friend, friendsListContainer2);

            if (noFriendsText != null)
            {
                noFriendsText.gameObject.SetActive(false);
            }

            UpdateFriendsCounters(currentFriends.Count);
            SortFriendCardsInContainers();
        }

        public void CloseFriendPopups()
        {
            // The blocker is hidden even when no popup canvas is set. Popups are collected with
            // inactive ones included.
            if (popupBlocker != null)
            {
                popupBlocker.gameObject.SetActive(false);
            }

            if (popupCanvas == null)
            {
                return;
            }

            FriendPopupMenu[] popups = popupCanvas.GetComponentsInChildren<FriendPopupMenu>(true);
            for (int i = 0; i < popups.Length; i++)
            {
                if (popups[i] != null)
                {
                    Destroy(popups[i].gameObject);
                }
            }
        }

        /// <summary>
        /// Matches cards by their idText, after removing an "ID: " prefix and trimming, rather than
        /// by FriendId. Every matching card is removed, inactive ones included. Returns whether any
        /// card was removed.
        /// </summary>
        private static bool RemoveFriendCardFromContainer(Transform container, int friendId)
        {
            if (container == null || friendId <= 0)
            {
                return false;
            }

            bool removedAny = false;
            List<Transform> children = new List<Transform>();
            foreach (Transform child in container)
            {
                children.Add(child);
            }

            for (int i = 0; i < children.Count; i++)
            {
                Transform child = children[i];
                if (child == null)
                {
                    continue;
                }

                FriendCard friendCard = child.GetComponent<FriendCard>();
                if (friendCard == null || friendCard.idText == null)
                {
                    continue;
                }

                string idString = friendCard.idText.text.Replace("ID: ", "").Trim();
                if (!int.TryParse(idString, out int cardFriendId) || cardFriendId != friendId)
                {
                    continue;
                }

                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
                removedAny = true;
            }

            return removedAny;
        }

        /// <summary>
        /// Local-first deletion. It records the time so DELETION_COOLDOWN holds off periodic
        /// reloads, drops the friend from the list, closes popups, removes the friend's cards and
        /// updates the counters.
        /// </summary>
        public void OnFriendDeletedInternal(int friendId)
        {
            lastDeletionTime = Time.time;
            currentFriends.RemoveAll(f => f.id == friendId);
            Debug.Log($"[Friends] 🗑️ Друг {friendId} удалён локально. Пауза перезагрузки на {DELETION_COOLDOWN}сек.");

            CloseFriendPopups();

            RemoveFriendCardFromContainer(friendsListContainer, friendId);
            RemoveFriendCardFromContainer(friendsListContainer2, friendId);
            UpdateFriendsCounters(currentFriends.Count);
        }

        // Динамически добавляем карточку друга в контейнер
        private void AddFriendToScrollView(Friend friend, Transform container)
        {
            // Creates or refreshes one friend's card in one container.
            if (friend == null || container == null)
            {
                return;
            }

            // Outside a full rebuild, an existing active card is refreshed rather than duplicated.
            if (!_rebuildingFriendsList && HasFriendCardInContainer(container, friend.id))
            {
                RefreshCardInContainer(container, friend);
                return;
            }

            GameObject cardInstance = Instantiate(friendCardPrefab, container);
            EnsureCardActive(cardInstance);

            FriendCard friendCardComponent = cardInstance.GetComponent<FriendCard>();
            // Prefers Menu's popup prefab and falls back to this controller's own.
            friendCardComponent.popupMenuPrefab = (Menu.Instance != null && Menu.Instance.friendPopupMenuPrefab != null)
            ? Menu.Instance.friendPopupMenuPrefab
            : friendPopupMenuPrefab;
            // The mini background URL is passed only when fonMINIOn is exactly "1".
            string miniUrl = friend.fonMINIOn == "1" ? friend.miniProfileBackgroundUrl : null;
            friendCardComponent.SetFriendData(friend.nickname, friend.id, friend.avatarUrl, friend.isDeveloper, miniUrl, friend.isMedia);

            Button btn = cardInstance.GetComponent<Button>();
            if (btn == null)
            {
                btn = cardInstance.AddComponent<Button>();
            }

            // Clears any listeners the prefab carried, so a click calls OnCardClicked exactly
            // once.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => friendCardComponent.OnCardClicked());

            // Uses the cached texture when present; otherwise downloads with avatar version 0. On
            // success the callback caches the texture and sets it on the card if the card's image
            // still exists.
            if (avatarCache.ContainsKey(friend.id) && avatarCache[friend.id] != null)
            {
                friendCardComponent.avatarImage.texture = avatarCache[friend.id];
            }
            else if (!string.IsNullOrEmpty(friend.avatarUrl))
            {
                CoroutineHost().StartCoroutine(
                    LoadAvatar(friend.id, friend.avatarUrl, (texture) =>
                    {
                        if (texture != null)
                        {
                            avatarCache[friend.id] = texture;
                            if (friendCardComponent.avatarImage != null)
                            {
                                friendCardComponent.avatarImage.texture = texture;
                            }
                        }
                    }, 0));
            }

            if (friend.fonMINIOn == "1")
            {
                if (miniProfileBackgroundCache.ContainsKey(friend.id) && miniProfileBackgroundCache[friend.id] != null)
                {
                    friendCardComponent.SetMiniProfileBackground(miniProfileBackgroundCache[friend.id], friend.id);
                }
                else
                {
                    // The version returned by BeginMiniProfileBackgroundLoad travels with the
                    // result back to SetMiniProfileBackground.
                    int loadVersion = friendCardComponent.BeginMiniProfileBackgroundLoad(friend.id);
                    CoroutineHost().StartCoroutine(
                        LoadMiniProfileBackground(friend.id, friendCardComponent, loadVersion, (sprite) =>
                        {
                            if (sprite != null)
                            {
                                miniProfileBackgroundCache[friend.id] = sprite;
                            }

                            // Called even with a null sprite. On failure,
                            // LoadMiniProfileBackground has already passed null to the card before
                            // it invokes this callback.
                            friendCardComponent.SetMiniProfileBackground(sprite, friend.id, loadVersion);
                        }));
                }
            }
            else
            {
                friendCardComponent.ResetMiniProfileBackground();
            }

            // Developer friends get their badge image loaded from a fixed image address, one
            // download request per card.
            if (friend.isDeveloper && friendCardComponent.devBadgeImage != null)
            {
                CoroutineHost().StartCoroutine(
                    LoadImageWithOriginalSize("https://game-cdn.example/fons/dev_badge_large.png", friendCardComponent.devBadgeImage));
            }
        }

        private MonoBehaviour CoroutineHost()
        {
            // Coroutines on a disabled or inactive component cannot run. When this one is not
            // active and enabled, Menu's instance hosts the image loads, so cards can still get
            // images while the panel is hidden.
            if (isActiveAndEnabled)
            {
                return this;
            }

            if (Menu.Instance != null)
            {
                return Menu.Instance;
            }

            return this;
        }

        /// <summary>
        /// Checks UnifiedImageCache first by user id, version and URL, and downloads otherwise. On
        /// failure it logs and still calls onLoaded, with null.
        /// </summary>
        private IEnumerator LoadAvatar(int userId, string url, System.Action<Texture2D> onLoaded, int avatarVersion = 0)
        {
            if (
                UnifiedImageCache.TryGetAvatar(userId, avatarVersion, url, out Texture2D cachedTexture)
            )
            {
                onLoaded?.Invoke(cachedTexture);
                yield break;
            }

            Texture2D texture = null;

            yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVersion, url, (tex) =>
            {
                texture = tex;
            });

            if (texture == null)
            {
                Debug.LogError($"Ошибка загрузки аватара: {url}");
            }

            onLoaded?.Invoke(texture);
        }

        /// <summary>
        /// Asks the API for the user's mini background settings and downloads the sprite only when
        /// the response has fonMINIOn "1". On success it invokes onLoaded with the sprite. On any
        /// other outcome it clears the card's background for loadVersion and invokes onLoaded with
        /// null. The using declaration disposes the request when the coroutine ends.
        /// </summary>
        public IEnumerator LoadMiniProfileBackground(
            int userId,
            FriendCard friendCardComponent,
            int loadVersion,
            System.Action<Sprite> onLoaded = null)
        {
            using UnityWebRequest www = UnityWebRequest.Get(
                $"{ApiBaseUrl}/api/profile-background/mini?userId={userId}");
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                UserBackgroundData bgData = JsonUtility.FromJson<UserBackgroundData>(www.downloadHandler.text);

                if (bgData.fonMINIOn == "1")
                {
                    Sprite sp = null;
                    yield return UnifiedImageCache.DownloadUrlSpriteCoroutine(bgData.fonMINI_url, "mini_profile_bg_", (sprite) =>
                    {
                        sp = sprite;
                    });
                    if (sp != null)
                    {
                        onLoaded?.Invoke(sp);
                        yield break;
                    }
                }
            }

            friendCardComponent.SetMiniProfileBackground(null, userId, loadVersion);
            onLoaded?.Invoke(null);
        }

        /// <summary>
        /// Downloads through the cache under the "mini_profile_bg_" prefix, sets a sprite on
        /// targetImage and resizes it to the card's originalBackgroundSize.
        /// </summary>
        private IEnumerator LoadImage(string url, Image targetImage, FriendCard friendCardComponent)
        {
            if (targetImage == null || string.IsNullOrEmpty(url))
                yield break;

            Texture2D texture = null;

            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "mini_profile_bg_", (t) =>
            {
                texture = t;
            });

            if (texture != null)
            {
                targetImage.sprite = Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));

                if (friendCardComponent != null)
                {
                    targetImage.GetComponent<RectTransform>().sizeDelta = friendCardComponent.originalBackgroundSize;
                }
            }
        }

        /// <summary>
        /// Same download path under the "icon_" prefix, but keeps targetImage's current rect size.
        /// </summary>
        private IEnumerator LoadImageWithOriginalSize(string url, Image targetImage)
        {
            if (targetImage == null || string.IsNullOrEmpty(url))
                yield break;

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "icon_", (t) =>
            {
                texture = t;
            });

            if (texture != null)
            {
                targetImage.sprite = Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
        }

        void OnDeleteFriendButtonClicked(int friendId)
        {
            // Starts the local-then-server deletion.
            StartCoroutine(DeleteFriendCoroutine(friendId));
        }

        /// <summary>Удаление друга на сервере (без скрытия карточек в UI).</summary>
        public IEnumerator DeleteFriendOnServerCoroutine(int friendId)
        {
            // The user id comes from the bound profileManager, then ProfileManager.instance, then
            // SessionManager.UserId.
            int currentUserId = profileManager != null
                ? profileManager.userId
                : (ProfileManager.instance != null ? ProfileManager.instance.userId : SessionManager.UserId);

            var realtimeClient = PlayerStatusManager.Instance?.webSocketClient;
            // With a ready socket, the removal is sent as a friend_remove message carrying the
            // session token, and the coroutine ends without waiting for a reply. HTTP DELETE is
            // used only when the socket is not ready.
            if (realtimeClient != null && realtimeClient.IsReadyToSend && currentUserId > 0)
            {
                var removeMsg = new JObject
                {
                    ["type"] = "friend_remove",
                    ["friendId"] = friendId,
                    ["userId"] = currentUserId
                };
                SessionManager.AddTokenToJObject(removeMsg);
                realtimeClient.SendServerMessage(removeMsg, _ => { });
                yield break;
            }

            // Without a user id nothing is sent.
            if (currentUserId <= 0)
            {
                yield break;
            }

            string url = $"{ApiBaseUrl}/api/friends?friendId={UnityWebRequest.EscapeURL(friendId.ToString())}";
            using (UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(url, "DELETE", currentUserId))
            {
                yield return www.SendWebRequest();
                // A failed request is only logged; the friend already removed locally stays
                // removed.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Ошибка удаления друга: " + www.error);
                }
            }
        }

        public IEnumerator DeleteFriendCoroutine(int friendId)
        {
            // The local removal comes first, so the UI updates at once and the deletion cooldown
            // starts before the server is contacted.
            OnFriendDeletedInternal(friendId);
            yield return DeleteFriendOnServerCoroutine(friendId);
        }

    }
}
