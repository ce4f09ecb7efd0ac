using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TallaFen.TS.Accounts;
using TallaFen.TS.Notifications;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Chat helpers of the menu: opening a private conversation, the private chat cards, the chat
    /// scroll (bottom, history paging) and the unread counters of the messages button and tabs.
    /// </summary>
    public partial class Menu : MonoBehaviour
    {
        private int ResolvePrivateChatUserId()
        {
            int userId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
            return userId > 0 ? userId : SessionManager.ResolveUserId();
        }

        /// <summary>Opens the private conversation with a player on the private tab; the caller shows the messages panel.</summary>
        public void OpenPrivateChatWith(int userId)
        {
            if (userId <= 0)
                return;
            CloseWriteFriendPanel();
            if (currentChatTabIndex != 0)
                SwitchChatTab(0);
            StopChatTabCoroutines(0);

            privateChatUserId = userId;
            privateMsgsLastCount = -1;
            privateMsgsLastKey = "";
            privateMessagesFetchOffset = 0;
            privateMessagesFetchHasMore = true;

            FriendsController friends = ResolveFriendsComponent();
            Friend friend = friends != null ? friends.GetCurrentFriends()?.Find(f => f != null && f.id == userId) : null;
            string nickname = privateChatNicknameMap.TryGetValue(userId, out string known) ? known : friend?.nickname;
            EnsurePrivateChatCardForPeer(userId, nickname, friend?.avatarUrl);
            SyncPrivateChatHighlightState();

            if (chatsViewPanel != null) chatsViewPanel.SetActive(true);
            if (chatConversationPanel != null) chatConversationPanel.SetActive(true);
            ClearMessageContainer();

            privateChatAvatarCache.TryGetValue(userId, out Sprite avatar);
            bool placeholder = IsPlaceholderChatNickname(nickname, userId);
            SetChatHeader(avatar != null ? avatar.texture : UnifiedImageCache.GetDefaultAvatarTexture(), placeholder ? "Игрок" : nickname, true);
            if (avatar == null || placeholder)
                StartCoroutine(FetchPrivateChatPeerHeaderInfoCoroutine(userId));
            chatHeaderStatusCoroutine = StartCoroutine(ChatHeaderStatusRoutine(userId));

            if (allMessagesCache.TryGetValue(userId, out List<Message> cached))
            {
                privateMessages = cached;
                privateChatScrollToBottom = true;
                DisplayPrivateMessages();
            }
            privateChatScrollToBottom = true;
            privateChatPollingCoroutine = StartCoroutine(PrivateChatPollingRoutine(userId));
            MarkPrivateChatRead(userId);

            ResetChatScrollHook();
            HookScrollLoadOlder(chatMessageContainer,
                () => privateChatUserId == userId && currentChatTabIndex == 0 && privateMessagesFetchHasMore && !privateMessagesFetchLoading,
                () => StartCoroutine(LoadOlderPrivateMessagesCoroutine(userId)));
            UpdateChatBackButtonVisibility();
        }

        /// <summary>
        /// Loads the open conversation; while the social socket is not ready it is loaded again
        /// every 3 s, otherwise new messages arrive over the socket.
        /// </summary>
        private IEnumerator PrivateChatPollingRoutine(int userId)
        {
            yield return StartCoroutine(LoadPrivateMessagesForUserCoroutine(userId));
            while (privateChatUserId == userId)
            {
                yield return new WaitForSecondsRealtime(3f);
                if (testServer == null || !testServer.IsReadyToSend)
                    yield return StartCoroutine(LoadPrivateMessagesForUserCoroutine(userId));
            }
        }

        /// <summary>Adds a chat card for the peer at the top of the list if there is none yet.</summary>
        public void EnsurePrivateChatCardForPeer(int peerId, string nickname, string avatarUrl)
        {
            if (peerId <= 0)
                return;
            bool placeholder = IsPlaceholderChatNickname(nickname, peerId);
            PlayerCardData card = privateChatCards.Find(c => c != null && c.playerId == peerId);
            if (card != null)
            {
                if (!placeholder)
                    UpdatePrivateChatPeerNickname(peerId, nickname);
                if (string.IsNullOrEmpty(card.avatarUrl))
                    card.avatarUrl = avatarUrl ?? "";
                return;
            }

            if (!placeholder)
                privateChatNicknameMap[peerId] = nickname;
            else
                StartCoroutine(FetchPrivateChatPeerHeaderInfoCoroutine(peerId));
            privateChatCards.Insert(0, new PlayerCardData
            {
                playerId = peerId,
                nickname = placeholder ? "Игрок" : nickname,
                avatarUrl = avatarUrl ?? "",
                lastMessage = ""
            });
            if (chatsViewPanel != null && chatsViewPanel.activeInHierarchy)
                DisplayPrivateChatCards(privateChatCards);
        }

        private IEnumerator WaitAndLoadPrivateChatCards()
        {
            // The cards belong to the signed-in player, so the load waits up to 10 s for the id.
            float until = Time.unscaledTime + 10f;
            while (ResolvePrivateChatUserId() <= 0 && Time.unscaledTime < until)
                yield return null;
            yield return LoadPrivateChatCardsCoroutine();
        }

        private void DisplayPrivateChatCards(List<PlayerCardData> cards)
        {
            if (chatCardsContainer == null || chatPlayerCardPrefab == null || cards == null)
                return;
            ClearCardsContainer();
            foreach (PlayerCardData card in cards)
            {
                if (card == null || card.playerId <= 0)
                    continue;
                GameObject cardObject = Instantiate(chatPlayerCardPrefab, chatCardsContainer);
                cardObject.SetActive(true);
                PlayerCardItem item = cardObject.GetComponent<PlayerCardItem>();
                if (item == null)
                    continue;
                item.SetData(card);
                if (item.lastMessageText != null)
                    item.lastMessageText.text = string.IsNullOrEmpty(card.lastMessage) ? "Нет сообщений"
                        : (card.lastMessage.Length > GLOBAL_CHAT_POOL_SIZE ? card.lastMessage.Substring(0, GLOBAL_CHAT_POOL_SIZE) + "..." : card.lastMessage);
                item.SetActiveChatHighlight(privateChatHighlightedUserId > 0 && card.playerId == privateChatHighlightedUserId);

                int peerId = card.playerId;
                Button button = cardObject.GetComponent<Button>();
                if (button == null)
                    button = cardObject.AddComponent<Button>();
                button.onClick.AddListener(() => OpenPrivateChatWith(peerId));

                if (privateChatAvatarCache.TryGetValue(peerId, out Sprite avatar) && avatar != null)
                {
                    if (item.avatarImage != null) item.avatarImage.texture = avatar.texture;
                }
                else if (!string.IsNullOrEmpty(card.avatarUrl))
                {
                    StartCoroutine(MessageItem.LoadAvatarCached(card.avatarUrl, peerId.ToString(), (Sprite sprite) =>
                    {
                        if (sprite != null && sprite != UnifiedImageCache.GetDefaultAvatarSprite())
                            privateChatAvatarCache[peerId] = sprite;
                        if (item != null && item.avatarImage != null && sprite != null)
                            item.avatarImage.texture = sprite.texture;
                    }, 0));
                }

                if (privateChatMiniBackgroundCache.TryGetValue(peerId, out Texture2D background))
                {
                    if (item.backgroundImage != null) item.backgroundImage.texture = background;
                }
                else if (!privateChatMiniBackgroundLoaded.Contains(peerId) && privateChatMiniBackgroundLoading.Add(peerId))
                {
                    StartCoroutine(LoadPrivateChatMiniBackground(peerId));
                }
            }
        }

        private IEnumerator LoadPrivateChatMiniBackground(int userId)
        {
            using (UnityWebRequest www = UnityWebRequest.Get($"https://game-backend.example/TS/loading_minifon_clan_player.php?user_id={userId}"))
            {
                yield return www.SendWebRequest();
                Clan.MiniProfileResponse response = null;
                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        response = JsonUtility.FromJson<Clan.MiniProfileResponse>(www.downloadHandler.text);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[Menu] Chat card mini background of " + userId + ": " + ex.Message);
                    }
                }
                // Only an enabled background with a URL is shown; otherwise the prefab's stays.
                if (response != null && response.status == "success" && response.fonMINIOn == "1" && !string.IsNullOrEmpty(response.fonMINI_url))
                {
                    Texture2D texture = null;
                    yield return UnifiedImageCache.DownloadUrlCoroutine(response.fonMINI_url, "mini_profile_bg_", t => texture = t);
                    if (texture != null)
                        privateChatMiniBackgroundCache[userId] = texture;
                }
            }
            privateChatMiniBackgroundLoaded.Add(userId);
            privateChatMiniBackgroundLoading.Remove(userId);
            PlayerCardItem item = FindPrivateChatCardItem(userId);
            if (item != null && item.backgroundImage != null && privateChatMiniBackgroundCache.TryGetValue(userId, out Texture2D background))
                item.backgroundImage.texture = background;
        }

        private PlayerCardItem FindPrivateChatCardItem(int userId)
        {
            if (chatCardsContainer == null)
                return null;
            for (int i = 0; i < chatCardsContainer.childCount; i++)
            {
                PlayerCardItem item = chatCardsContainer.GetChild(i).GetComponent<PlayerCardItem>();
                if (item != null && item.playerId == userId)
                    return item;
            }
            return null;
        }

        private void UpdatePrivateChatPeerNickname(int userId, string nickname)
        {
            privateChatNicknameMap[userId] = nickname;
            PlayerCardData card = privateChatCards.Find(c => c != null && c.playerId == userId);
            if (card != null)
                card.nickname = nickname;
            PlayerCardItem item = FindPrivateChatCardItem(userId);
            if (item != null && item.nicknameText != null)
                item.nicknameText.text = nickname;
            if (privateChatUserId == userId && chatHeaderNameText != null)
                chatHeaderNameText.text = nickname;
        }

        private bool IsPlaceholderChatNickname(string nickname, int userId)
        {
            if (string.IsNullOrWhiteSpace(nickname))
                return true;
            string trimmed = nickname.Trim();
            return trimmed == "Игрок" || trimmed == "Неизвестный" || trimmed == "Player"
                || trimmed == $"Player_{userId}" || trimmed == userId.ToString();
        }

        private void SyncPrivateChatHighlightState()
        {
            privateChatHighlightedUserId = privateChatUserId;
            RefreshPrivateChatCardHighlights();
        }

        private void RefreshPrivateChatCardHighlights()
        {
            if (chatCardsContainer == null)
                return;
            for (int i = 0; i < chatCardsContainer.childCount; i++)
            {
                PlayerCardItem item = chatCardsContainer.GetChild(i).GetComponent<PlayerCardItem>();
                if (item != null)
                    item.SetActiveChatHighlight(privateChatHighlightedUserId > 0 && item.playerId == privateChatHighlightedUserId);
            }
        }

        /// <summary>Today's messages show the time only, older ones the date as well.</summary>
        private string FormatChatDate(string date)
        {
            if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time))
                return date ?? "";
            return time.Date == DateTime.Now.Date ? time.ToString("HH:mm") : time.ToString("dd.MM.yy HH:mm");
        }

        private void ClearMessageContainer()
        {
            ClearChatChildren(chatMessageContainer);
        }

        private void ClearCardsContainer()
        {
            ClearChatChildren(chatCardsContainer);
        }

        private void ClearChatChildren(Transform container)
        {
            if (container == null)
                return;
            // Detached first: Destroy runs at the end of the frame, and rows built in the same frame
            // must not be confused with the old ones.
            for (int i = container.childCount - 1; i >= 0; i--)
            {
                Transform child = container.GetChild(i);
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
        }

        private IEnumerator ChatScrollToBottom()
        {
            yield return null;
            Canvas.ForceUpdateCanvases();
            ScrollRect scroll = ResolveScrollRect(chatMessageContainer);
            if (scroll != null)
                scroll.verticalNormalizedPosition = 0f;
        }

        private IEnumerator ChatPreserveScrollPosition(float normalizedPosition)
        {
            yield return null;
            Canvas.ForceUpdateCanvases();
            ScrollRect scroll = ResolveScrollRect(chatMessageContainer);
            if (scroll != null)
                scroll.verticalNormalizedPosition = Mathf.Clamp01(normalizedPosition);
        }

        private bool IsChatScrollNearBottom()
        {
            ScrollRect scroll = ResolveScrollRect(chatMessageContainer);
            return scroll == null || scroll.verticalNormalizedPosition <= 0.05f;
        }

        private void ResetChatScrollHook()
        {
            ScrollRect scroll = ResolveScrollRect(chatMessageContainer);
            if (scroll != null && _chatScrollHookedIds.Remove(scroll.GetInstanceID()))
                scroll.onValueChanged.RemoveAllListeners();
        }

        /// <summary>
        /// Loads older history when the list is scrolled to its top, at most once per
        /// ChatScrollLoadCooldownSec. A scroll is hooked once until ResetChatScrollHook.
        /// </summary>
        private void HookScrollLoadOlder(Transform container, Func<bool> canLoadOlder, Action loadOlder)
        {
            ScrollRect scroll = ResolveScrollRect(container);
            if (scroll == null || !_chatScrollHookedIds.Add(scroll.GetInstanceID()))
                return;
            scroll.onValueChanged.AddListener(position =>
            {
                if (position.y < 0.98f || Time.unscaledTime < _chatScrollLoadCooldownUntil || !canLoadOlder())
                    return;
                _chatScrollLoadCooldownUntil = Time.unscaledTime + ChatScrollLoadCooldownSec;
                loadOlder();
            });
        }

        /// <summary>Loads older pages while the messages do not fill the view yet (at most 10 tries).</summary>
        private IEnumerator AutoFillChatHistoryIfNeeded(Func<bool> canLoadOlder, Action loadOlder)
        {
            ScrollRect scroll = ResolveScrollRect(chatMessageContainer);
            for (int i = 0; i < 10 && scroll != null; i++)
            {
                yield return new WaitForSecondsRealtime(ChatScrollLoadCooldownSec);
                Canvas.ForceUpdateCanvases();
                RectTransform viewport = scroll.viewport != null ? scroll.viewport : scroll.GetComponent<RectTransform>();
                if (scroll.content == null || viewport == null || scroll.content.rect.height > viewport.rect.height)
                    yield break;
                if (canLoadOlder())
                    loadOlder();
            }
        }

        private IEnumerator LoadRawImageFromUrl(string url, RawImage target)
        {
            if (string.IsNullOrEmpty(url) || target == null)
                yield break;
            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "clan_avatar_", t => texture = t);
            if (texture != null && target != null)
                target.texture = texture;
        }

        private void MarkPrivateChatRead(int peerId)
        {
            StartCoroutine(MarkChatReadWhenLoaded("p" + peerId, () => privateMessageLoadsInProgress.Contains(peerId),
                () => allMessagesCache.TryGetValue(peerId, out List<Message> list) && list.Count > 0 ? list[list.Count - 1].date : null));
        }

        private void MarkClanChatRead()
        {
            StartCoroutine(MarkChatReadWhenLoaded(ChatUnreadStore.ClanChat, () => clanChatFetchLoading,
                () => unifiedClanMessages.Count > 0 ? unifiedClanMessages[^1].created_at : null));
        }

        private void MarkGlobalChatRead()
        {
            StartCoroutine(MarkChatReadWhenLoaded(ChatUnreadStore.GlobalChat, () => globalChatFetchLoading,
                () => globalMessages.Count > 0 ? globalMessages[^1].created_at : null));
        }

        /// <summary>Clears the count at once and marks the chat read up to its newest message once a running load ends (10 s at most).</summary>
        private IEnumerator MarkChatReadWhenLoaded(string chat, Func<bool> loading, Func<string> newestDate)
        {
            ChatUnreadStore.MarkRead(chat, newestDate());
            float until = Time.unscaledTime + 10f;
            while (loading() && Time.unscaledTime < until)
                yield return null;
            ChatUnreadStore.MarkRead(chat, newestDate());
        }

        /// <summary>
        /// Finds the badge objects left empty in the inspector: the plain button is messagesButton,
        /// the badge button a sibling named *Notification* that opens the chats as well.
        /// </summary>
        private void WireChatUnreadUi()
        {
            if (_chatUnreadUiWired)
                return;
            _chatUnreadUiWired = true;
            if (messagesButton != null)
            {
                if (messagesButtonPlain == null)
                    messagesButtonPlain = messagesButton.gameObject;
                if (messagesButtonWithNotification == null && messagesButton.transform.parent != null)
                {
                    foreach (Transform sibling in messagesButton.transform.parent)
                    {
                        if (sibling.name.Contains("Notification"))
                        {
                            messagesButtonWithNotification = sibling.gameObject;
                            break;
                        }
                    }
                }
            }
            if (messagesNotificationCountText == null && messagesButtonWithNotification != null)
                messagesNotificationCountText = messagesButtonWithNotification.GetComponentInChildren<Text>(true);
            Button badgeButton = messagesButtonWithNotification != null ? messagesButtonWithNotification.GetComponent<Button>() : null;
            if (badgeButton != null && badgeButton != messagesButton && messagesButton != null)
                badgeButton.onClick.AddListener(() => messagesButton.onClick.Invoke());

            ChatUnreadStore.OnChanged += RefreshChatUnreadUi;
            RefreshChatUnreadUi();
        }

        private void RefreshChatUnreadUi()
        {
            if (this == null)
            {
                ChatUnreadStore.OnChanged -= RefreshChatUnreadUi;
                return;
            }
            int total = ChatUnreadStore.Total;
            if (messagesButtonPlain != null && messagesButtonWithNotification != null && messagesButtonPlain != messagesButtonWithNotification)
            {
                messagesButtonPlain.SetActive(total == 0);
                messagesButtonWithNotification.SetActive(total > 0);
            }
            SetChatUnreadText(messagesNotificationCountText, total);
            SetChatUnreadText(lsChatTabUnreadText, ChatUnreadStore.PrivateCount);
            SetChatUnreadText(clanChatTabUnreadText, ChatUnreadStore.ClanCount);
            SetChatUnreadText(globalChatTabUnreadText, ChatUnreadStore.GlobalCount);
        }

        private static void SetChatUnreadText(Text text, int count)
        {
            if (text == null)
                return;
            text.gameObject.SetActive(count > 0);
            text.text = ChatUnreadStore.FormatCount(count);
        }

        /// <summary>Counts the unread messages now and every backgroundMessagesPollInterval seconds, and starts the background private-chat poll.</summary>
        private void StartChatUnreadPolling()
        {
            if (_chatUnreadPollCoroutine == null)
                _chatUnreadPollCoroutine = StartCoroutine(ChatUnreadPollingRoutine());
            if (backgroundMessagesPollingCoroutine == null)
                backgroundMessagesPollingCoroutine = StartCoroutine(BackgroundMessagesPollingRoutine());
        }

        private IEnumerator ChatUnreadPollingRoutine()
        {
            while (true)
            {
                yield return ChatUnreadStore.FetchFromServerCoroutine();
                yield return new WaitForSecondsRealtime(backgroundMessagesPollInterval);
            }
        }
    }
}
