/*
 * Builds the reward list from a prefab, fades the rewards panel in, opens the settings screen,
 * raises in-game and system notifications for incoming private messages, and loads the private
 * chat card list. The reward methods share rewardsItemsContent: DisplayMultipleRewards and
 * ShowRewardsWithAnimation clear it, then add one instance per reward through DisplayRewardItem.
 * The chat card loader shares privateChatCards, privateChatNicknameMap, a load-in-progress flag
 * and a timestamp between coroutines, so a second call either waits for the running load or reuses
 * a list fetched for the same user within 30 seconds. The rest of the file holds Menu state
 * fields, JSON reply shapes, message types and a component that exposes the sidebar buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SimpleFileBrowser;
using UnityEngine.Networking;
using Newtonsoft.Json; // Добавляем Newtonsoft.Json
using UnityEngine.SceneManagement;
using TallaFen.TS.Multiplayer;
using Newtonsoft.Json.Linq;
using Random = UnityEngine.Random;
using UnityEngine.EventSystems;
using TallaFen.TS.Notifications;
using TallaFen.TS.Controls;
using TallaFen.TS.Notifications;
using TallaFen.TS.UI;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Добавляет одну награду в панель наград
        /// </summary>
        public void DisplayRewardItem(string itemName, int quantity, Sprite itemIcon)
        {
            // Both references are required: without the container there is no parent, and without
            // the prefab there is nothing to clone. If either is missing, the call only logs a
            // warning and adds no item.
            if (rewardsItemsContent == null || rewardItemPrefab == null)
            {
                Debug.LogWarning("[Rewards] ⚠️ rewardsItemsContent или rewardItemPrefab не назначены!");
                return;
            }

            // Создаём префаб награды
            GameObject rewardItemInstance = Instantiate(rewardItemPrefab, rewardsItemsContent);
            
            // Настраиваем компоненты префаба
            RewardItemUI rewardUI = rewardItemInstance.GetComponent<RewardItemUI>();
            
            // A RewardItemUI component on the prefab root takes precedence. The fallback below
            // fills a plain prefab by the order of its components instead.
            if (rewardUI != null)
            {
                // Устанавливаем данные через RewardItemUI
                rewardUI.SetRewardData(itemName, quantity, itemIcon);
            }
            else
            {
                // Альтернативный способ: ищем компоненты напрямую
                
                // Иконка
                UnityEngine.UI.Image iconImage = rewardItemInstance.GetComponent<UnityEngine.UI.Image>();
                // GetComponentInChildren also searches the root and returns the first Image in
                // hierarchy order, so this second lookup only matters when the root itself has no
                // Image.
                if (iconImage == null)
                {
                    iconImage = rewardItemInstance.GetComponentInChildren<UnityEngine.UI.Image>();
                }
                
                // Название и количество
                Text[] texts = rewardItemInstance.GetComponentsInChildren<Text>();
                
                // A null icon leaves whatever sprite the prefab already shows.
                if (iconImage != null && itemIcon != null)
                {
                    iconImage.sprite = itemIcon;
                }
                
                // Texts are matched by position: the first legacy Text gets the name and the
                // second gets the count, so quantity 5 becomes "x5". TextMeshPro labels are not
                // found by this lookup, and any further Text components are left untouched.
                if (texts.Length >= 1)
                {
                    texts[0].text = itemName;
                }
                if (texts.Length >= 2)
                {
                    texts[1].text = $"x{quantity}";
                }
            }
            
            Debug.Log($"[Rewards] ✅ Добавлена награда: {itemName} (x{quantity})");
        }

        /// <summary>
        /// Отображает множество наград за раз
        /// </summary>
        public void DisplayMultipleRewards(List<(string name, int quantity, Sprite icon)> rewards)
        {
            // Clearing happens before the null or empty check, so an empty or null list still
            // leaves the panel without old items.
            ClearRewardsPanel();

            if (rewards == null || rewards.Count == 0)
            {
                Debug.LogWarning("[Rewards] ⚠️ Список наград пуст!");
                return;
            }

            // Items are added in list order, each one becoming the next child of the content
            // container.
            foreach (var reward in rewards)
            {
                DisplayRewardItem(reward.name, reward.quantity, reward.icon);
            }
            
            Debug.Log($"[Rewards] ✅ Добавлено наград: {rewards.Count}");
        }

        /// <summary>
        /// Отображает награды с анимацией появления
        /// </summary>
        public void ShowRewardsWithAnimation(List<(string name, int quantity, Sprite icon)> rewards)
        {
            // DisplayMultipleRewards also clears the panel itself before adding the items.
            ClearRewardsPanel();
            DisplayMultipleRewards(rewards);
            
            // Запускаем анимацию открытия панели
            StartCoroutine(PlayRewardsPanelAnimation());
        }

        /// <summary>
        /// Opens the panel, then fades it in over 0.3 seconds through a CanvasGroup, changing alpha
        /// once per frame.
        /// </summary>
        private IEnumerator PlayRewardsPanelAnimation()
        {
            // Without the panel the coroutine ends at once, so the reward items are built but
            // nothing is opened.
            if (rewardsPanel == null)
                yield break;

            // Открываем панель с анимацией
            OpenRewardsPanel();
            
            // Небольшая анимация плавности
            if (rewardsPanel.GetComponent<RectTransform>() != null)
            {
                var canvasGroup = rewardsPanel.GetComponent<CanvasGroup>();
                // A CanvasGroup is added on first use and stays on the panel for later runs.
                if (canvasGroup == null)
                    canvasGroup = rewardsPanel.AddComponent<CanvasGroup>();
                
                float duration = 0.3f;
                float elapsed = 0f;
                
                canvasGroup.alpha = 0f;
                
                // Alpha follows elapsed/duration, using scaled Time.deltaTime. With frames of 0.1
                // s it goes 0.33, 0.67, 1.0, and the clamp holds an overshooting last frame at 1.
                while (elapsed < duration)
                {
                    elapsed += Time.deltaTime;
                    canvasGroup.alpha = Mathf.Clamp01(elapsed / duration);
                    yield return null;
                }
                
                // Setting alpha to 1 after the loop ensures the panel ends fully opaque whatever
                // the frame timing.
                canvasGroup.alpha = 1f;
            }
            
            Debug.Log("[Rewards] 🎉 Анимация открытия панели завершена!");
        }

        /// <summary>
        /// Очищает панель наград от предыдущих элементов
        /// </summary>
        public void ClearRewardsPanel()
        {
            // A missing container is skipped silently, unlike DisplayRewardItem, which logs a
            // warning.
            if (rewardsItemsContent != null)
            {
                foreach (Transform child in rewardsItemsContent)
                {
                    // Destroy takes effect at the end of the frame, so the removed children still
                    // exist while new items are instantiated in the same frame.
                    Destroy(child.gameObject);
                }
                Debug.Log("[Rewards] 🧹 Панель наград очищена!");
            }
        }

        /// <summary>
        /// Открывает панель настроек
        /// </summary>
        private void OpenSettingsController()
        {
            // The click sound plays before the isAnimating check, so it is heard even when the
            // request is ignored during a running transition.
            PlayerStatusManager.PlayUIClickSound();
            if (isAnimating)
                return;

            RequestTransition(settingsController);

            // Редактор мобильных кнопок закрываем и сообщаем ему об открытии настроек
            MobileUIButtonEditor buttonEditor = FindFirstObjectByType<MobileUIButtonEditor>();
            // With no MobileUIButtonEditor in the scene this step is skipped. Otherwise its panel
            // is closed first, and only then is it told that settings have opened.
            if (buttonEditor != null)
            {
                buttonEditor.CloseEditorPanel();
                buttonEditor.OnSettingsPanelOpened();
            }

            ShowDefaultSettingsTab();
            // Localization is applied to the settings controller after the default tab has been
            // selected.
            GameLocalization.ApplyTo(settingsController);
        }

        // ========== КЛАССЫ ДАННЫХ ==========

        [Serializable]
        public class ClanMembershipResponse
        {
            /// <summary>
            /// Fields map to JSON keys by exact name, which is why they are public fields on a
            /// [Serializable] class.
            /// </summary>
            public bool inClan;
            public ClanData clan;
        }

        [Serializable]
        public class OpponentData
        {
            /// <summary>
            /// Snake-case names such as avatar_url have to match the JSON keys exactly for the
            /// fields to be filled.
            /// </summary>
            public int id;
            public string username;
            public string avatar_url;
            public int rating;
        }

        /// <summary>
        /// The clan tag, name and avatar URL start as empty strings rather than null, and only Menu
        /// can change them.
        /// </summary>
        public string CurrentClanTag { get; private set; } = "";
        public string CurrentClanName { get; private set; } = "";
        public string CurrentClanAvatarUrl { get; private set; } = "";
        /// <summary>
        /// Clan type and the user's role start as "open" and "member" until Menu assigns other
        /// values.
        /// </summary>
        private string currentClanType = "open";
        private string currentUserClanRole = "member";
        
        /// <summary>
        /// Показывает уведомление о новом личном сообщении
        /// </summary>
        private void ShowNotificationForNewPrivateMessage(int senderId, string senderNickname, string messageText, Sprite statusSprite = null, Texture2D avatarTexture = null)
        {
            // A missing view is logged as an error, and no notification of any kind is raised,
            // including the system one.
            if (notificationView == null)
            {
                Debug.LogError("[Menu] ❌ notificationView is NULL! Нельзя показать уведомление!");
                return;
            }
            
            // Показываем уведомление только если мы НЕ на вкладке ЛС (chats) ИЛИ находимся на другой вкладке ЛС
            bool isOnDifferentTab = currentChatTabIndex != 0; // Вкладка ЛС имеет индекс 0
            bool isOnDifferentPrivateChat = privateChatUserId != senderId; // Другая вкладка ЛС
            
            // The pop-up is suppressed only when the player is on tab 0 and reading this sender's
            // chat. For example, on tab 0 with privateChatUserId 42, a message from 42 is hidden
            // and one from 7 is shown. On any other tab, including the initial -1, every message
            // is shown.
            if (isOnDifferentTab || isOnDifferentPrivateChat)
            {
                notificationView.ShowNotification(statusSprite, avatarTexture, senderNickname, messageText);
                // Системное уведомление, когда окно игры не в фокусе.
                if (!Application.isFocused)
                {
                    // The system notification is added only while the application lacks focus, on
                    // top of the in-game pop-up shown just before.
                    TallaFen.TS.Notifications.LocalGamePushManager.ShowChatMessage(
                        senderId,
                        senderNickname,
                        messageText);
                }
            }
        }

        /// <summary>
        /// Обрабатывает новые сообщения и показывает уведомления.
        /// </summary>
        public void ProcessNewPrivateMessages()
        {
            // Без NotificationView уведомления показать нельзя
            if (notificationView == null)
            {
                Debug.LogWarning("[Menu] ProcessNewPrivateMessages: notificationView is NULL!");
                return;
            }

            // A non-positive id means no current user is known, so there is nothing to compare the
            // sender against.
            int currentUserId = ResolvePrivateChatUserId();
            if (currentUserId <= 0)
            {
                Debug.LogWarning("[Menu] ProcessNewPrivateMessages: current user ID is unavailable.");
                return;
            }
            
            // Проверяем, что список сообщений существует
            if (privateMessages == null)
            {
                Debug.LogWarning("[Menu] ProcessNewPrivateMessages: privateMessages is null.");
                return;
            }

            // privateMsgsLastNotificationCount starts at -1. A first call with an empty list only
            // records 0, while a first call with messages already present notifies about the last
            // one.
            if (privateMessages.Count > privateMsgsLastNotificationCount)
            {
                if (privateMessages.Count > 0)
                {
                    // Only the newest message triggers a notification, even if several arrived
                    // since the last check: going from 3 to 6 messages gives one pop-up, for the
                    // sixth.
                    var lastMsg = privateMessages[privateMessages.Count - 1];

                    // Показываем только входящие сообщения, не свои.
                    if (lastMsg.sender_id != currentUserId)
                    {
                        // Senders missing from the nickname map get a generated name such as
                        // "Player_15".
                        string senderNickname = privateChatNicknameMap.ContainsKey(lastMsg.sender_id)
                            ? privateChatNicknameMap[lastMsg.sender_id]
                            : $"Player_{lastMsg.sender_id}";

                        string messageText = lastMsg.content;

                        Sprite statusSprite = null;
                        Texture2D avatarTexture = null;

                        // The cached chat avatar sprite is passed in the status-sprite slot, and
                        // the texture argument stays null.
                        if (privateChatAvatarCache.ContainsKey(lastMsg.sender_id))
                        {
                            statusSprite = privateChatAvatarCache[lastMsg.sender_id];
                        }

                        ShowNotificationForNewPrivateMessage(
                            lastMsg.sender_id,
                            senderNickname,
                            messageText,
                            statusSprite,
                            avatarTexture
                        );
                    }
                }

                // The counter advances even when the newest message is the user's own, so that
                // message is never reported by a later call.
                privateMsgsLastNotificationCount = privateMessages.Count;
            }
        }

        /// <summary>
        /// Загружает карточки личных чатов с сервера и объединяет их с локальными.
        /// </summary>
        private IEnumerator LoadPrivateChatCardsCoroutine()
        {
            // The user id is resolved again on every call, so cached results are checked against
            // the account that is active now.
            int userId = ResolvePrivateChatUserId();
            if (userId <= 0)
                yield break;

            // Загрузка уже идёт — дожидаемся её и показываем результат
            if (privateChatCardsLoadInProgress)
            {
                // Another coroutine is running the load, so this one polls the flag every frame.
                // Afterwards it shows the shared list only if that list was loaded for the same
                // user and the chats panel is active.
                while (privateChatCardsLoadInProgress)
                    yield return null;

                if (privateChatCardsLoadedForUserId == userId && chatsViewPanel != null && chatsViewPanel.activeInHierarchy)
                {
                    DisplayPrivateChatCards(privateChatCards);
                }
                yield break;
            }

            // Недавно загруженные карточки показываем без запроса
            if (privateChatCardsLoadedForUserId == userId && Time.unscaledTime - privateChatCardsLastLoadTime < 30f)
            {
                // A list loaded for this user less than 30 unscaled seconds ago is redrawn without
                // a request. privateChatCardsLastLoadTime starts at -999, so the first load never
                // takes this path.
                DisplayPrivateChatCards(privateChatCards);
                yield break;
            }

            // This snapshot of card ids and last messages is taken before the request. Afterwards
            // it shows which local cards and messages changed while the request was in flight.
            HashSet<int> knownCardIds = new HashSet<int>(
                privateChatCards.Where(card => card != null).Select(card => card.playerId));
            Dictionary<int, string> knownLastMessages = new Dictionary<int, string>();
            foreach (PlayerCardData card in privateChatCards)
            {
                // For duplicate player ids only the first card's last message is recorded, and a
                // null last message is stored as an empty string.
                if (card != null && !knownLastMessages.ContainsKey(card.playerId))
                {
                    knownLastMessages.Add(card.playerId, card.lastMessage ?? "");
                }
            }

            // The flag is set only after the early exits, so a waiting caller never waits on a
            // load that did not start. Every later path clears it again.
            privateChatCardsLoadInProgress = true;

            string json;
            // Preloaded JSON for this user, when available, is used in place of the HTTP request.
            if (!TryTakePreloadedPrivateChatCards(userId, out json))
            {
                WWWForm form = new WWWForm();
                form.AddField("userId", userId);
                SessionManager.AddTokenToForm(form);

                using (UnityWebRequest request = UnityWebRequest.Post("https://game-api.example/TS/get_chats.php", form))
                {
                    // The request gives up after 8 seconds. On failure the previous list is shown
                    // again if it belongs to the same user, and the flag is cleared before
                    // leaving.
                    request.timeout = 8;
                    yield return request.SendWebRequest();

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning("[Menu] Failed to load private chat cards: " + request.error);
                        if (privateChatCardsLoadedForUserId == userId)
                        {
                            DisplayPrivateChatCards(privateChatCards);
                        }
                        privateChatCardsLoadInProgress = false;
                        yield break;
                    }

                    json = request.downloadHandler.text;
                }
            }

            // An empty body skips parsing and leaves the loaded user id and timestamp unchanged,
            // so the next call requests again.
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    // JsonUtility needs an object at the top level carrying a playerCards array. A
                    // missing array leaves the current list and cache state untouched.
                    PlayerCardList cardList = JsonUtility.FromJson<PlayerCardList>(json);
                    if (cardList != null && cardList.playerCards != null)
                    {
                        List<PlayerCardData> serverCards = cardList.playerCards;
                        FriendsController friendsController = ResolveFriendsComponent();
                        // Without a friends controller an empty list is used, so only the nickname
                        // map can supply missing names.
                        List<TallaFen.TS.Accounts.Friend> friends = friendsController != null
                            ? friendsController.GetCurrentFriends()
                            : new List<TallaFen.TS.Accounts.Friend>();

                        // Сохраняем карточки и последние сообщения, появившиеся локально во время запроса
                        foreach (PlayerCardData localCard in privateChatCards)
                        {
                            if (localCard == null)
                                continue;

                            // Merge example: the snapshot holds {5, 9}; during the request card 12
                            // was added and card 5's last message changed from "hi" to "ok"; the
                            // server returns 5 and 9. The result is 5 with "ok", then 9, then 12
                            // appended. A card known before the request but absent from the reply
                            // is dropped.
                            PlayerCardData serverCard = serverCards.Find(card => card != null && card.playerId == localCard.playerId);
                            if (serverCard == null && !knownCardIds.Contains(localCard.playerId))
                            {
                                serverCards.Add(localCard);
                            }
                            else if (serverCard != null
                                && knownLastMessages.TryGetValue(localCard.playerId, out string knownLastMessage)
                                && !string.Equals(localCard.lastMessage, knownLastMessage, StringComparison.Ordinal))
                            {
                                serverCard.lastMessage = localCard.lastMessage;
                            }
                        }

                        // The merged server list replaces the local list.
                        privateChatCards = serverCards;

                        // Подставляем известные никнеймы вместо пустых и заглушек
                        foreach (PlayerCardData card in privateChatCards)
                        {
                            if (card == null || card.playerId <= 0)
                                continue;

                            string nickname = card.nickname;
                            // Names are looked up in order: a non-placeholder name from
                            // privateChatNicknameMap, then the friend with the same id, then the
                            // fallback below.
                            if (string.IsNullOrWhiteSpace(nickname) || IsPlaceholderChatNickname(nickname, card.playerId))
                            {
                                if (privateChatNicknameMap.TryGetValue(card.playerId, out string knownNickname)
                                    && !IsPlaceholderChatNickname(knownNickname, card.playerId))
                                {
                                    nickname = knownNickname;
                                }
                                else
                                {
                                    TallaFen.TS.Accounts.Friend friend = friends.Find(candidate => candidate != null && candidate.id == card.playerId);
                                    if (friend != null && !string.IsNullOrWhiteSpace(friend.nickname))
                                    {
                                        nickname = friend.nickname;
                                    }
                                }

                                if (string.IsNullOrWhiteSpace(nickname) || IsPlaceholderChatNickname(nickname, card.playerId))
                                {
                                    // With no usable name the card shows "Игрок", and a separate
                                    // coroutine fetches the peer's header info for this id.
                                    nickname = "Игрок";
                                    StartCoroutine(FetchPrivateChatPeerHeaderInfoCoroutine(card.playerId));
                                }

                                card.nickname = nickname;
                            }

                            // Every non-empty card name, including the fallback, is written back
                            // to the nickname map, which ProcessNewPrivateMessages also reads.
                            if (!string.IsNullOrWhiteSpace(card.nickname))
                            {
                                privateChatNicknameMap[card.playerId] = card.nickname;
                            }
                        }

                        // The list is displayed before the user id and timestamp are recorded.
                        // Unscaled time keeps the 30-second window running while timeScale is 0.
                        DisplayPrivateChatCards(privateChatCards);
                        privateChatCardsLoadedForUserId = userId;
                        privateChatCardsLastLoadTime = Time.unscaledTime;
                    }
                }
                catch (Exception ex)
                {
                    // A parse error is logged and the previous list stays. The flag is still
                    // cleared below.
                    Debug.LogError("[Menu] Failed to parse private chat cards: " + ex.Message);
                }
            }

            privateChatCardsLoadInProgress = false;
        }

        /// <summary>
        /// Both maps go from string keys to callbacks that take a parsed JSON object. They are
        /// created once and never reassigned.
        /// </summary>
        private readonly Dictionary<string, Action<JObject>> pendingClanMembersRequests = new Dictionary<string, Action<JObject>>();
        private readonly Dictionary<string, Action<JObject>> pendingPromoCodeRequests = new Dictionary<string, Action<JObject>>();

        [Tooltip("Публичная TDM-комната Sand Yards на Unity Dedicated Server.")]
        public string publicTdmRoomName = "tdm_public_sand_yards";
        [Tooltip("Публичная TDM Prison (RGB как Rust). Должно совпадать с PUBLIC_PRISON_TDM_ROOM_NAME на VPS.")]
        public string publicPrisonTdmRoomName = "tdm_public_prison";

        private float gameTimeSendInterval = 60f; // Каждую минуту

        public float tabAnimationDuration = 0.3f;

        // Позиции панелей
        private Vector3 originalGameModesCanvasPosition = Vector3.zero;
        private Vector3 originalMainPanelPosition = Vector3.zero;
        
        private Vector2 originalPlayerPanelAnchoredPos = Vector2.zero;
        private Vector2 originalInventoryPanelAnchoredPos = Vector2.zero;

        private Color playerAcceptedColor = new Color(1f, 0.7607843f, 0f); // #FFC200
        private Color playerPendingColor = new Color(0.6784314f, 0.6784314f, 0.6784314f); // #ADADAD

        private bool isCasualMatchmakingFlow = true;
        private string currentMatchId = "";
        private string currentMatchRoomName = "";
        private string _mmJoinDedupRoomName = "";
        private float _mmJoinDedupAt = -999f;
        private float preDuckVolume = 1f;

        private List<RoomInfo> loadedServers = new List<RoomInfo>();
        private Vector3 originalServerCreatePosition = Vector3.zero;
        /// <summary>
        /// Position arrays have fixed sizes (3 here, 4 for the settings and friends tabs, 2 for the
        /// info tabs) and hold zero vectors until filled.
        /// </summary>
        private Vector3[] originalServerCreateTabPositions = new Vector3[3];
        private Vector3 originalServersPanelPosition = Vector3.zero;
        private Dictionary<string, GameObject> serverRowCache = new Dictionary<string, GameObject>();
        private float serversListRefreshInterval = 0.75f;

        /// <summary>
        /// Friend-added events are collected in this list. It is created once and never reassigned.
        /// </summary>
        private readonly List<FriendsRealtimeBridge.FriendAddedEvent> _pendingRealtimeFriends =
            new System.Collections.Generic.List<FriendsRealtimeBridge.FriendAddedEvent>();

        private bool privateMessagesFetchHasMore = true;
        private readonly HashSet<int> _chatScrollHookedIds = new HashSet<int>();

        private float privateChatPreserveScrollNorm = 1f;

        private List<ClanData> allClans = new List<ClanData>();

        private float currentMasterVolume = 1f;
        private float currentMusicVolume = 1f;

        private Vector3[] originalSettingsTabPositions = new Vector3[4];
        private Vector3[] originalFriendsTabPositions = new Vector3[4];

        private string selectedLobbyMapName = ""; // Храним выбранную карту
        private string selectedLobbyGameMode = "";
        private string selectedLobbyGameModeLoadName = "";
        private List<GameObject> displayedChatMessages = new List<GameObject>();
        private readonly HashSet<string> _recentLobbyChatKeys = new System.Collections.Generic.HashSet<string>();
        /// <summary>Повторное нажатие по карточке игрока не шлёт второй запрос в друзья, пока ответ ещё в полёте.</summary>
        private readonly HashSet<int> _friendRequestInFlight = new HashSet<int>();
        /// <summary>Отправленные заявки в текущей сессии (сохраняется при скролле, закрытии карточки игрока и пересоздании UI; сброс при перезапуске сцены/игры).</summary>
        private readonly HashSet<int> _sentFriendRequestUserIds = new HashSet<int>();

        private string currentInviteLobbyId = "";
        private string currentInviteFromNickname = "";

        public string currentLobbyId = "";
        private string currentLobbyType = "public";
        private List<int> lobbyMembers = new List<int>();
        private Dictionary<int, string> lobbyMemberNames = new Dictionary<int, string>();
        private Dictionary<int, GameObject> invitedPlayersUI = new Dictionary<int, GameObject>();

        private Vector3[] originalInfoTabPositions = new Vector3[2];
        private readonly Dictionary<ScrollRect, Vector2> _initialPanelScrollPositions = new Dictionary<ScrollRect, Vector2>();

        private bool notificationsEnabled = true;

        /// <summary>
        /// -1 means no chat tab has been selected yet, which ShowNotificationForNewPrivateMessage
        /// treats as being on a different tab.
        /// </summary>
        private int currentChatTabIndex = -1;
        private List<Message> privateMessages = new List<Message>();
        private List<PlayerCardData> privateChatCards = new List<PlayerCardData>();
        /// <summary>
        /// Avatar sprites keyed by player id. ProcessNewPrivateMessages reads them for the
        /// notification image.
        /// </summary>
        private Dictionary<int, Sprite> privateChatAvatarCache = new Dictionary<int, Sprite>();
        private readonly HashSet<int> _localChatAvatarLoading = new HashSet<int>();
        private int _lastChatSendFrame = -1;
        private int _localChatAvatarAttemptVersion = -1;
        private Dictionary<int, List<Message>> allMessagesCache = new Dictionary<int, List<Message>>();
        private Dictionary<int, DateTime> lastMessageLoadTime = new Dictionary<int, DateTime>();
        private float backgroundMessagesPollInterval = 30f;
        /// <summary>
        /// Player id to display name. The card loader fills it, and notification sender names are
        /// read from it.
        /// </summary>
        private Dictionary<int, string> privateChatNicknameMap = new Dictionary<int, string>();
        private readonly HashSet<int> privateChatMiniBackgroundLoaded = new HashSet<int>();
        private readonly HashSet<int> privateChatMiniBackgroundLoading = new HashSet<int>();
        private readonly Dictionary<int, Texture2D> privateChatMiniBackgroundCache = new Dictionary<int, Texture2D>();
        /// <summary>Один HTTP на открытый диалог — параллельный вход в тот же ЛС иначе кладёт дубли в messages.</summary>
        private readonly HashSet<int> privateMessageLoadsInProgress = new HashSet<int>();
        private readonly HashSet<int> privateChatPeerInfoLoading = new HashSet<int>();
        /// <summary>Секунды Time.unscaledTime (важно: глобальное время менюшки при timeScale=0).</summary>
        private float privateChatCardsLastLoadTime = -999f;
        private Dictionary<int, DateTime> lastSeenMessageTime = new Dictionary<int, DateTime>();
        /// <summary>
        /// The -1 counts and empty keys mark that nothing has been recorded yet.
        /// </summary>
        private int privateMsgsLastCount = -1;
        private string privateMsgsLastKey = "";
        private int privateMsgsLastNotificationCount = -1;
        private int clanMsgsLastCount = -1;
        private string clanMsgsLastKey = "";

        private List<ClanMessage> unifiedClanMessages = new List<ClanMessage>();

        private int clanChatPageSize = 10;

        private Dictionary<string, Sprite> clanChatAvatarCache = new Dictionary<string, Sprite>();
        private string chatClanAvatarUrl = "";

        // Глобальные сообщения
        private List<GlobalMessage> globalMessages = new List<GlobalMessage>();
        private int globalChatLimit = 10;

        // Пул объектов для глобальных сообщений
        private Stack<GameObject> globalChatPool = new Stack<GameObject>();

        public float transitionDuration = 0.25f;
        /// <summary>
        /// Keys are compared ordinally, so lookups are case-sensitive and match character by
        /// character.
        /// </summary>
        private readonly Dictionary<string, Transform> gameModeCreateButtons =
            new Dictionary<string, Transform>(System.StringComparer.Ordinal);
    }

/// <summary>
/// A status string plus an array of trade items, with each field filled from the JSON key of the
/// same name.
/// </summary>
[Serializable]
    public class MarketplaceResponse
    {
        public string status;
        public TallaFen.TS.Trading.TradeItemData[] items;
    }

    [Serializable]
    public class BuyMarketplaceResponse
    {
        public string status;
        public string message;
        public int newGold; // Новый баланс покупателя
        public int listing_id;
        public string buyer_nickname;
        public string buyer_avatar_url;
        public string seller_nickname;
        public string seller_avatar_url;
        public int total_price;
    }

    [Serializable]
    public class SellerOffersResponse
    {
        /// <summary>
        /// A key absent from the JSON leaves the field's default: null for strings and arrays, 0
        /// for numbers, false for flags.
        /// </summary>
        public string status;
        public TallaFen.TS.Trading.SellerOffer[] offers;
        public int count;      // Сколько вернуто в этой странице
        public int totalCount; // Сколько всего
        public int minPrice;   // Минимальная цена
        public bool hasMore;   // Есть ли еще офферы для загрузки
    }

    [Serializable]
    public class CheckListingResponse
    {
        /// <summary>
        /// isAvailable reads as false whenever the reply omits it.
        /// </summary>
        public string status;
        public string message;
        public bool isAvailable;
    }

    [Serializable]
public class Message
{
    /// <summary>
    /// Field names match the snake-case JSON keys. date stays a raw string and is not parsed here.
    /// </summary>
    public int sender_id;
    public int receiver_id;
    public string content;
    public string date;
}
[Serializable]
public class MessageList
{
    /// <summary>
    /// One batch of messages, plus a flag saying whether more can be requested.
    /// </summary>
    public List<Message> messages;
    public bool hasMore;
}
    /// <summary>
    /// Exposes the six serialized sidebar buttons as read-only properties, and PanelRoot returns
    /// the GameObject this component is attached to. A button left unassigned in the Inspector
    /// reads as null.
    /// </summary>
    public sealed class MenuSidebarBindings : MonoBehaviour
    {
        [SerializeField] private Button mainControllerButton;
        [SerializeField] private Button profileControllerButton;
        [SerializeField] private Button inventoryControllerButton;
        [SerializeField] private Button clanControllerButton;
        [SerializeField] private Button friendsControllerButton;
        [SerializeField] private Button settingsControllerButton;

        public GameObject PanelRoot => gameObject;
        public Button MainControllerButton => mainControllerButton;
        public Button ProfileControllerButton => profileControllerButton;
        public Button InventoryControllerButton => inventoryControllerButton;
        public Button ClanControllerButton => clanControllerButton;
        public Button FriendsControllerButton => friendsControllerButton;
        public Button SettingsControllerButton => settingsControllerButton;
    }
}
