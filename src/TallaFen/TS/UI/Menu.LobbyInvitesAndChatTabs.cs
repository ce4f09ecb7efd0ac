/*
 * Lobby invite handling and the chat tab screen for the main menu. The invite methods send,
 * accept, reject and react to cancelled invites by sending JObject messages through testServer,
 * then update the invite dialog and the invited-player cards kept in invitedPlayersUI. The chat
 * methods switch between private, clan and global tabs on one shared header, message container and
 * conversation panel. Each switch stops the old tab's stored coroutines, resets paging state and
 * starts loading and refresh for the new tab. A friend-search overlay reuses friend cards and
 * opens a private chat when one is clicked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TMPro;
using TallaFen.TS;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
using Object = UnityEngine.Object;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        // === LOBBY INVITE METHODS ===
        
        private IEnumerator LoadInvitedPlayerAvatarCoroutine(int userId, string avatarUrl, LobbyMember lobbyMemberScript)
        {
            // Fills the avatar on an invited player's lobby card through the shared avatar cache,
            // always with avatar version 0. It exits at once when there is no URL or no card to
            // draw on.
            if (string.IsNullOrEmpty(avatarUrl) || lobbyMemberScript == null) yield break;
            
            // The cache reports its result through a callback, so the texture is kept in a local
            // and read only after the download yields back.
            Texture2D texture = null;
            
            yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, 0, avatarUrl, (tex) => {
                texture = tex;
            });
            
            // The image target is checked again after the wait, because the download spans frames
            // and the card's image can be gone by then. A null texture means the download failed,
            // and the old image is kept.
            if (texture != null && lobbyMemberScript.avatarImage != null)
            {
                lobbyMemberScript.avatarImage.texture = texture;
            }
        }
        
        /// <summary>
        /// Обработка отмены приглашения в лобби (когда кто-то отменил приглашение)
        /// </summary>
        private void OnLobbyInviteCancelled(JObject data)
        {
            // Any parse or UI error is caught and logged, so a bad cancel message cannot break the
            // caller's message handling.
            try
            {
                // Безопасное извлечение данных из JObject
                int fromUserId = data["fromUserId"]?.Value<int>() ?? 0;
                // Missing fields fall back to 0 and an empty lobby id. A field that holds a value
                // Value<int> cannot convert throws, and the catch below logs it.
                string lobbyId = data["lobbyId"]?.Value<string>() ?? "";
                
                Debug.Log($"[LobbyInvite] 🚫 Invite cancelled from user {fromUserId}, lobby {lobbyId}");
                
                // Удаляем карточку приглашенного игрока из списка в панели лобби
                if (invitedPlayersUI.ContainsKey(fromUserId))
                {
                    Debug.Log($"[LobbyInvite] 🗑️ Removing invite card for user {fromUserId}");
                    // The card is read through the indexer before its entry is removed, so the
                    // GameObject can still be destroyed. The nickname kept in lobbyMemberNames is
                    // dropped too, so the two maps stay in step.
                    Destroy(invitedPlayersUI[fromUserId]);
                    invitedPlayersUI.Remove(fromUserId);
                    lobbyMemberNames.Remove(fromUserId);
                    Debug.Log($"[LobbyInvite] ✅ Invite card removed");
                }
                
                // Закрываем диалог приглашения, если он открыт
                if (lobbyInviteDialog != null && lobbyInviteDialog.activeInHierarchy && fromUserId == currentInviteFromUserId)
                {
                    // The open dialog is closed only when the cancel comes from the same sender it
                    // shows. A cancel for a different invite leaves it open. A fromUserId of 0
                    // from a missing field matches only if currentInviteFromUserId is also 0.
                    Debug.Log($"[LobbyInvite] 🚫 Closing invite dialog - invite was cancelled");
                    lobbyInviteDialog.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LobbyInvite] ❌ Error in OnLobbyInviteCancelled: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Показать диалог приглашения в лобби
        /// </summary>
        private void ShowLobbyInviteDialog(string playerName, string avatarUrl)
        {
            // Without an assigned dialog there is nothing to show, so the name and avatar are not
            // touched either.
            if (lobbyInviteDialog == null)
            {
                Debug.LogWarning("⚠️ LobbyInviteDialog не назначен в инспекторе");
                return;
            }
            
            if (lobbyInvitePlayerNameText != null)
            {
                lobbyInvitePlayerNameText.text = playerName;
            }
            
            if (!string.IsNullOrEmpty(avatarUrl) && lobbyInvitePlayerAvatar != null && Instance != null)
            {
                // The coroutine gets only the URL, so its userId parameter stays 0 and it takes
                // the direct URL download rather than the per-user avatar cache. The dialog is
                // shown at once below, and the avatar fills in when the download finishes.
                Instance.StartCoroutine(LoadInviteAvatarCoroutine(avatarUrl));
            }
            
            lobbyInviteDialog.SetActive(true);
            Debug.Log("🎫 Диалог приглашения показан для " + playerName);
        }
        
        /// <summary>
        /// Загрузка аватара для диалога приглашения
        /// </summary>
        private IEnumerator LoadInviteAvatarCoroutine(string url, int userId = 0, int avatarVersion = 0)
        {
            // A userId above 0 loads through the versioned avatar cache keyed by user. Otherwise
            // the image is fetched by URL with the "avatar_" prefix.
            if (string.IsNullOrEmpty(url) || lobbyInvitePlayerAvatar == null) yield break;
            
            Texture2D texture = null;
            
            // Если есть userId, используем UnifiedImageCache для аватаров
            if (userId > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVersion, url, (tex) => {
                    texture = tex;
                });
            }
            else
            {
                // Fallback: загружаем напрямую если нет userId
                yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", (tex) => {
                    texture = tex;
                });
            }
            
            // On a failed download the RawImage keeps whatever texture it showed before.
            if (texture != null)
            {
                lobbyInvitePlayerAvatar.texture = texture;
            }
        }
        
        /// <summary>
        /// Отправить приглашение в лобби
        /// </summary>
        public void SendLobbyInvite(int targetUserId, string targetNickname = "")
        {
            // Sending an invite needs both a transport and a current lobby id. Without either, the
            // method logs and sends nothing.
            if (testServer == null || string.IsNullOrEmpty(currentLobbyId))
            {
                Debug.LogError("❌ UdpGameTransport не готов или вы не в лобби");
                return;
            }
            
            // When no profile is available, the nickname "Unknown" is sent.
            string myNickname = ProfileManager.instance?.GetNickname() ?? "Unknown";
            
            // targetUserId - это ID игрока, которого приглашаем
            testServer.SendServerMessage(new JObject
            {
                ["type"] = "send_lobby_invite",
                ["targetUserId"] = targetUserId,
                ["lobbyId"] = currentLobbyId,
                ["fromNickname"] = myNickname,
                ["fromAvatarUrl"] = ""
            }, (result) => {
                // The callback only logs the outcome. No UI state changes here, whether the send
                // succeeds or fails.
                if (result)
                {
                    Debug.Log($"🎫 Приглашение в лобби отправлено игроку {targetUserId}");
                }
                else
                {
                    Debug.LogError($"❌ Ошибка отправки приглашения");
                }
            });
        }
        
        /// <summary>
        /// Принять приглашение в лобби
        /// </summary>
        private void OnLobbyInviteAccept()
        {
            // Accepting uses currentInviteLobbyId, which must already hold the lobby from the
            // shown invite.
            if (testServer == null)
            {
                Debug.LogError("❌ UdpGameTransport не готов");
                return;
            }
            
            string myNickname = ProfileManager.instance?.GetNickname() ?? "Unknown";
            
            // Присоединяемся к лобби
            testServer.SendServerMessage(new JObject
            {
                ["type"] = "accept_invite",
                ["lobbyId"] = currentInviteLobbyId,
                ["nickname"] = myNickname
            }, (success) => {
                // The dialog is closed only on success, so after a failed join it stays open and
                // Accept can be pressed again.
                if (success)
                {
                    Debug.Log($"✅ Присоединились к лобби через приглашение: {currentInviteLobbyId}");
                    if (lobbyInviteDialog != null)
                    {
                        lobbyInviteDialog.SetActive(false);
                    }
                }
                else
                {
                    Debug.LogError("❌ Ошибка присоединения к лобби");
                }
            });
        }
        
        /// <summary>
        /// Отклонить приглашение в лобби
        /// </summary>
        private void OnLobbyInviteReject()
        {
            // The player's own nickname is read first, because it is used in the system chat line
            // below, not in any message to the server.
            string myNickname = ProfileManager.instance?.GetNickname() ?? "Unknown";
            Debug.Log($"❌ [LobbyInvite] Приглашение отклонено от {currentInviteFromNickname}");
            
            // Удаляем карточку приглашенного игрока из списка в панели лобби
            if (currentInviteFromUserId > 0 && invitedPlayersUI.ContainsKey(currentInviteFromUserId))
            {
                // The card is taken out of the map before Destroy, so the map never points at an
                // object being destroyed. A currentInviteFromUserId of 0 or less skips the lookup
                // entirely.
                var card = invitedPlayersUI[currentInviteFromUserId];
                invitedPlayersUI.Remove(currentInviteFromUserId);
                Destroy(card);
                Debug.Log($"🗑️ [LobbyInvite] Removed invited player card for {currentInviteFromUserId} ({currentInviteFromNickname})");
            }
            
            // Показываем системное сообщение только если отклонили приглашение в текущее лобби
            if (!string.IsNullOrEmpty(currentInviteLobbyId) && currentInviteLobbyId == currentLobbyId)
            {
                // The system line goes into lobby chat only when the rejected invite was for the
                // lobby the player is already in. An invite to any other lobby is rejected
                // silently.
                AddLobbyChatSystemMessage($"❌ {myNickname} отклонил приглашение");
            }
            
            if (lobbyInviteDialog != null)
            {
                lobbyInviteDialog.SetActive(false);
            }
        }

        /// <summary>
        /// Counts as "in a conversation" only while the messages panel is active. The write-friend
        /// overlay always counts. On the private tab, a chat must be selected (privateChatUserId
        /// above 0) and the conversation panel shown. On the clan and global tabs, the shown
        /// conversation panel is enough. Any other tab index gives false.
        /// </summary>
        private bool IsChatConversationOpen()
        {
            if (messagesPanel == null || !messagesPanel.activeSelf) return false;
            if (writeFriendPanel != null && writeFriendPanel.activeSelf) return true;
            if (currentChatTabIndex == 0)
                return privateChatUserId > 0 && chatConversationPanel != null && chatConversationPanel.activeSelf;
            return (currentChatTabIndex == 1 || currentChatTabIndex == 2) && chatConversationPanel != null && chatConversationPanel.activeSelf;
        }

        private void UpdateChatBackButtonVisibility()
        {
            // The header back button and the write-friend button appear only on the chat list
            // view. Example: messages panel active, tab 0, privateChatUserId 0 gives true, so both
            // are shown. Opening a chat with user 7 hides them.
            bool showChatHeader = messagesPanel != null && messagesPanel.activeSelf && !IsChatConversationOpen();
            if (chatBackToListButton != null)
                chatBackToListButton.gameObject.SetActive(showChatHeader);
            if (writeFriendBtn != null)
                writeFriendBtn.gameObject.SetActive(showChatHeader);
        }

        private void OnChatHeaderBackClicked()
        {
            // Ignored while a conversation is open, so this button only ever leaves the chat list
            // for the main panel.
            if (IsChatConversationOpen()) return;
            Debug.Log("[BACK] Chat header back -> Main Panel");
            RequestTransition(mainPanel);
        }

        private void InitChatSystem()
        {
            // Tab buttons pass fixed indices: 0 for private messages, 1 for clan and 2 for global.
            // SwitchChatTab and the other chat methods depend on these numbers.
            if (lsItemTabButton != null)
                lsItemTabButton.onClick.AddListener(() => SwitchChatTab(0));
            if (clanChatItemTabButton != null)
                clanChatItemTabButton.onClick.AddListener(() => SwitchChatTab(1));
            if (allChatTabButton != null)
                allChatTabButton.onClick.AddListener(() => SwitchChatTab(2));

            if (writeFriendBtn != null)
                writeFriendBtn.onClick.AddListener(OpenWriteFriendPanel);
            if (chatBackToListButton != null)
                chatBackToListButton.onClick.AddListener(OnChatHeaderBackClicked);
            if (chatSendButton != null)
            {
                // Removing the send listener before adding it keeps OnChatSendClicked registered
                // once, even if this init runs more than once.
                chatSendButton.onClick.RemoveListener(OnChatSendClicked);
                chatSendButton.onClick.AddListener(OnChatSendClicked);
            }
            
            
            if (writeFriendSearchButton != null)
                writeFriendSearchButton.onClick.AddListener(DoWriteFriendSearch);
            if (writeFriendCloseButton != null)
                writeFriendCloseButton.onClick.AddListener(CloseWriteFriendPanel);

            // Both overlays start hidden, so the first SwitchChatTab begins from the list view.
            if (chatConversationPanel != null) chatConversationPanel.SetActive(false);
            if (writeFriendPanel != null) writeFriendPanel.SetActive(false);

            // The handle is kept in globalChatCanSendCoroutine, so this coroutine can be found
            // again later.
            globalChatCanSendCoroutine = StartCoroutine(GlobalChatCheckCanSendRoutine());
            WireChatUnreadUi();
            StartChatUnreadPolling();
            RefreshClanChatTabButtonState();

            // If currentChatTabIndex is already 0 here, SwitchChatTab takes its repeat-tap branch.
            // That branch reloads the private cards but skips the full tab reset.
            SwitchChatTab(0);
            UpdateChatBackButtonVisibility();
        }

        private void OpenChatHomeFromTabbar()
        {
            // Clears the selected private chat and the last-seen counters and key, so the next
            // private load treats its data as new.
            privateChatHighlightedUserId = 0;
            privateChatUserId = 0;
            privateMsgsLastCount = -1;
            privateMsgsLastKey = "";
            privateMsgsLastNotificationCount = -1;

            // SwitchChatTab(0) is used only when coming from another tab. On tab 0 it would take
            // the repeat-tap branch, which does not hide the conversation panel. So the list view
            // is rebuilt here directly.
            if (currentChatTabIndex != 0)
            {
                SwitchChatTab(0);
            }
            else
            {
                if (chatHeaderStatusObj != null) chatHeaderStatusObj.SetActive(false);
                if (globalChatCanSendText != null) globalChatCanSendText.gameObject.SetActive(false);
                if (chatConversationPanel != null) chatConversationPanel.SetActive(false);
                if (chatsViewPanel != null) chatsViewPanel.SetActive(true);
                SetChatHeader(null, "Чаты", false);
                RefreshPrivateChatCardHighlights();
                StartCoroutine(WaitAndLoadPrivateChatCards());
            }

            CloseWriteFriendPanel();
            UpdateChatBackButtonVisibility();
        }

        private void OpenWriteFriendPanel()
        {
            StartCoroutine(OpenWriteFriendPanelRoutine());
        }

        private IEnumerator OpenWriteFriendPanelRoutine()
        {
            // The messages panel and the private tab are brought up first, because the overlay
            // sits on top of the private chat list.
            if (currentPanel != messagesPanel)
            {
                ShowMessagesPanel();
            }

            if (currentChatTabIndex != 0)
            {
                SwitchChatTab(0);
            }

            if (writeFriendPanel != null) writeFriendPanel.SetActive(true);
            if (writeFriendInputField != null) writeFriendInputField.text = "";
            ClearWriteFriendResults();
            UpdateChatBackButtonVisibility();

            // The friends list is loaded and awaited before searching, so the first result list
            // uses loaded data and not an empty or stale list.
            FriendsController fc = ResolveFriendsComponent();
            if (fc != null)
            {
                yield return fc.LoadFriendsList(true, false);
            }

            DoWriteFriendSearch();
        }

        private void CloseWriteFriendPanel()
        {
            if (writeFriendPanel != null) writeFriendPanel.SetActive(false);
            UpdateChatBackButtonVisibility();
        }

        private void ClearWriteFriendResults()
        {
            if (writeFriendResultsContainer != null)
            {
                // Cards are only deactivated, not destroyed, so DoWriteFriendSearch can reuse them
                // by friend id.
                for (int i = 0; i < writeFriendResultsContainer.childCount; i++)
                {
                    Transform child = writeFriendResultsContainer.GetChild(i);
                    if (child != null) child.gameObject.SetActive(false);
                }
            }
            if (writeFriendEmptyState != null) writeFriendEmptyState.SetActive(false);
        }

        private void DoWriteFriendSearch()
        {
            // A missing input field is treated as an empty query, and an empty query lists every
            // friend.
            string query = writeFriendInputField != null ? (writeFriendInputField.text ?? "").Trim() : "";
            var fc = ResolveFriendsComponent();
            if (fc == null)
            {
                Debug.LogWarning("[Menu] WriteFriend: Friends component not found");
                if (writeFriendEmptyState != null) writeFriendEmptyState.SetActive(true);
                return;
            }

            List<Friend> allFriends = fc.GetCurrentFriends();
            if (allFriends == null) allFriends = new List<Friend>();

            // A whole-number query matches a friend whose id equals it exactly. It also matches
            // nicknames as text, case-insensitively. Example: "12" finds the friend with id 12 and
            // also "Bob12". The continue after an id match keeps that friend from being added
            // twice.
            bool isNumeric = int.TryParse(query, out int idVal);
            string lowerQuery = (query ?? "").ToLowerInvariant();
            List<Friend> filtered = new List<Friend>();

            if (string.IsNullOrEmpty(query))
            {
                filtered = new List<Friend>(allFriends);
            }
            else
            {
                for (int i = 0; i < allFriends.Count; i++)
                {
                    Friend f = allFriends[i];
                    if (f == null) continue;

                    if (isNumeric && f.id == idVal)
                    {
                        filtered.Add(f);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(f.nickname) && f.nickname.ToLowerInvariant().Contains(lowerQuery))
                    {
                        filtered.Add(f);
                    }
                }
            }

            if (filtered.Count == 0)
            {
                ClearWriteFriendResults();
                if (writeFriendEmptyState != null) writeFriendEmptyState.SetActive(true);
                return;
            }

            // An assigned override prefab takes priority over the friends controller's card
            // prefab.
            GameObject cardPrefab = writeFriendCardPrefabOverride != null ? writeFriendCardPrefabOverride : fc.friendCardPrefab;
            if (cardPrefab == null || writeFriendResultsContainer == null)
            {
                Debug.LogWarning("[Menu] WriteFriend: prefab/container not assigned");
                if (writeFriendEmptyState != null) writeFriendEmptyState.SetActive(true);
                return;
            }

            // Переиспользуем существующие карточки (а не Destroy + Instantiate каждый раз)
            Dictionary<int, FriendCard> existingByFriendId = new Dictionary<int, FriendCard>();
            // Existing cards are indexed by FriendId, so a friend still in the results keeps its
            // card and only new friends are instantiated. If two children share an id, the later
            // one wins.
            for (int i = 0; i < writeFriendResultsContainer.childCount; i++)
            {
                Transform child = writeFriendResultsContainer.GetChild(i);
                if (child == null) continue;
                FriendCard fcCard = child.GetComponent<FriendCard>();
                if (fcCard == null) continue;
                existingByFriendId[fcCard.FriendId] = fcCard;
            }

            HashSet<int> usedIds = new HashSet<int>();
            for (int i = 0; i < filtered.Count; i++)
            {
                Friend f = filtered[i];
                usedIds.Add(f.id);

                FriendCard card = null;
                if (existingByFriendId.TryGetValue(f.id, out FriendCard found))
                {
                    card = found;
                    // Reused cards may have been deactivated by ClearWriteFriendResults, so they
                    // are switched back on.
                    card.gameObject.SetActive(true);
                }
                else
                {
                    GameObject cardGo = Instantiate(cardPrefab, writeFriendResultsContainer);
                    cardGo.SetActive(true);
                    card = cardGo.GetComponent<FriendCard>();
                    // If a new instance has no FriendCard, it is skipped. It gets no data and no
                    // click handler.
                    if (card == null) continue;
                }

                // Clearing popupMenuPrefab removes the "..." menu, so this list shows plain cards.
                card.popupMenuPrefab = null; // без кнопки "..." — только карточка
                // The mini-profile background is passed only when fonMINIOn is the string "1". Any
                // other value passes null.
                card.SetFriendData(f.nickname, f.id, f.avatarUrl, f.isDeveloper, f.fonMINIOn == "1" ? f.miniProfileBackgroundUrl : null, f.isMedia);

                // Клик по карточке или по кнопке просмотра — открыть личный чат с другом
                int capturedId = f.id;
                if (card.viewProfileButton != null)
                {
                    // RemoveAllListeners comes before AddListener, because a reused card would
                    // otherwise keep the handler from an earlier search and open two chats.
                    card.viewProfileButton.onClick.RemoveAllListeners();
                    card.viewProfileButton.onClick.AddListener(() => OpenPrivateChatFromFriendSearch(capturedId));
                }
                else
                {
                    // Cards without a view button get a Button component added, so the whole card
                    // becomes clickable.
                    Button cardButton = card.GetComponent<Button>();
                    if (cardButton == null)
                        cardButton = card.gameObject.AddComponent<Button>();
                    cardButton.onClick.RemoveAllListeners();
                    cardButton.onClick.AddListener(() => OpenPrivateChatFromFriendSearch(capturedId));
                }
            }

            // Удаляем карточки, которых нет в результате
            for (int i = writeFriendResultsContainer.childCount - 1; i >= 0; i--)
            {
                Transform child = writeFriendResultsContainer.GetChild(i);
                if (child == null) continue;
                FriendCard fcCard = child.GetComponent<FriendCard>();
                if (fcCard != null && !usedIds.Contains(fcCard.FriendId))
                {
                    Destroy(child.gameObject);
                }
            }

            if (writeFriendEmptyState != null) writeFriendEmptyState.SetActive(false);
        }

        private void OpenPrivateChatFromFriendSearch(int friendId)
        {
            // The overlay is closed before the chat opens, because IsChatConversationOpen treats
            // the open overlay as a conversation too.
            CloseWriteFriendPanel();
            ShowMessagesPanel();
            OpenPrivateChatWith(friendId);
        }

        public void SwitchChatTab(int index)
        {
            // Вкладка клана — только если игрок состоит в клане
            if (index == 1 && string.IsNullOrEmpty(currentClanId)) return;

            // Tapping the active tab again does not reset it. On the private tab with no chat
            // open, it only refreshes the cards and their highlights.
            if (currentChatTabIndex == index)
            {
                // При повторном тапе ЛС без открытой переписки — показать только список чатов
                if (index == 0 && !IsChatConversationOpen())
                {
                    RefreshPrivateChatCardHighlights();
                    StartCoroutine(WaitAndLoadPrivateChatCards());
                }
                UpdateChatTabBarVisuals();
                UpdateChatBackButtonVisibility();
                return;
            }

            // The old tab's stored coroutines are stopped before currentChatTabIndex changes,
            // because StopChatTabCoroutines picks them by the index it is given.
            StopChatTabCoroutines(currentChatTabIndex);
            currentChatTabIndex = index;
            // Any selected private chat is dropped on every tab change, so returning to tab 0
            // starts at the list.
            privateChatUserId = 0;
            privateChatHighlightedUserId = 0;

            UpdateChatTabBarVisuals();

            if (chatHeaderStatusObj != null) chatHeaderStatusObj.SetActive(false);
            // The can-send text is shown only on the global tab.
            if (globalChatCanSendText != null)
                globalChatCanSendText.gameObject.SetActive(index == 2);

            if (index == 0)
            {
                // ЛС: список карточек, переписка только после выбора карточки
                if (chatConversationPanel != null)
                    chatConversationPanel.SetActive(false);
                if (chatsViewPanel != null)
                    chatsViewPanel.SetActive(true);
                privateMsgsLastCount = -1;
                privateMsgsLastKey = "";
                privateMsgsLastNotificationCount = -1;
                // Both the card and message containers are cleared, so the cards are rebuilt from
                // scratch by the coroutine below.
                ClearCardsContainer();
                ClearMessageContainer();
                SetChatHeader(null, "Чаты", false);
                StartCoroutine(WaitAndLoadPrivateChatCards());
            }

            if (index == 1)
            {
                if (chatsViewPanel != null) chatsViewPanel.SetActive(true);
                // The clan and global tabs keep the chat list and the conversation visible
                // together. This is why IsChatConversationOpen treats them as open whenever the
                // conversation panel is active.
                if (chatConversationPanel != null) chatConversationPanel.SetActive(true);
                StartCoroutine(WaitAndLoadPrivateChatCards());
                clanMsgsLastCount = -1;
                clanMsgsLastKey = "";
                ClearMessageContainer();

                // Paging restarts at offset 0 with no "all loaded" flag set, and the clan message
                // list is emptied, so older pages are requested from the newest messages again.
                clanChatOffset = 0;
                clanChatAllLoaded = false;
                ResetChatScrollHook();
                unifiedClanMessages.Clear();
                string headerName = clanPanelController != null ? clanPanelController.GetClanDisplayName() : "Клан";
                SetChatHeader(null, headerName, false);
                if (!string.IsNullOrEmpty(chatClanAvatarUrl))
                    StartCoroutine(LoadRawImageFromUrl(chatClanAvatarUrl, chatHeaderAvatarRawImage));

                // Here LoadClanMessages is called with (true, false) for the first load, while
                // older pages use (false, true) in the callbacks below.
                LoadClanMessages(true, false);
                clanChatRefreshCoroutine = StartCoroutine(ClanChatAutoRefresh());
                MarkClanChatRead();

                // The scroll hook and the auto-fill both check that tab 1 is still active before
                // loading. After a switch away, or once history ends, they stop requesting pages,
                // even if they outlive the tab. They also wait while a fetch is running.
                HookScrollLoadOlder(chatMessageContainer,
                    () => currentChatTabIndex == 1 && !clanChatAllLoaded && !clanChatFetchLoading,
                    () => LoadClanMessages(false, true));

                StartCoroutine(AutoFillChatHistoryIfNeeded(
                    () => currentChatTabIndex == 1 && !clanChatAllLoaded && !clanChatFetchLoading,
                    () => LoadClanMessages(false, true)));
            }

            if (index == 2)
            {
                if (chatsViewPanel != null) chatsViewPanel.SetActive(true);
                if (chatConversationPanel != null) chatConversationPanel.SetActive(true);
                StartCoroutine(WaitAndLoadPrivateChatCards());
                ClearMessageContainer();

                globalChatOffset = 0;
                // The global tab pages its history 10 messages at a time from offset 0.
                globalChatLimit = 10;
                globalChatAllLoaded = false;
                ResetChatScrollHook();
                globalMessages.Clear();
                SetChatHeader(null, "Общий чат", false);

                LoadGlobalMessages(true, false);
                // The refresh coroutine's handle is stored, so StopChatTabCoroutines(2) can stop
                // it on the next tab change.
                globalChatRefreshCoroutine = StartCoroutine(GlobalChatAutoRefresh());
                MarkGlobalChatRead();

                // The global hook and auto-fill follow the same rules as the clan ones, but are
                // gated on tab 2 and the global flags.
                HookScrollLoadOlder(chatMessageContainer,
                    () => currentChatTabIndex == 2 && !globalChatAllLoaded && !globalChatFetchLoading,
                    () => LoadGlobalMessages(false, true));

                StartCoroutine(AutoFillChatHistoryIfNeeded(
                    () => currentChatTabIndex == 2 && !globalChatAllLoaded && !globalChatFetchLoading,
                    () => LoadGlobalMessages(false, true)));
            }
            // The header buttons are updated after every switch. An index outside 0 to 2 still
            // updates the tab bar and this, but loads nothing.
            UpdateChatBackButtonVisibility();
        }

        public void SetChatClanAvatarUrl(string url)
        {
            // A null URL is stored as an empty string, so SwitchChatTab's empty check skips
            // loading the clan avatar.
            chatClanAvatarUrl = url ?? "";
        }

        private void StopChatTabCoroutines(int tabIndex)
        {
            // Only coroutines kept in fields are stopped. Each field is set to null, so later
            // checks see nothing is running.
            if (tabIndex == 0)
            {
                if (privateChatPollingCoroutine != null) { StopCoroutine(privateChatPollingCoroutine); privateChatPollingCoroutine = null; }
                if (chatHeaderStatusCoroutine != null) { StopCoroutine(chatHeaderStatusCoroutine); chatHeaderStatusCoroutine = null; }
            }
            if (tabIndex == 1)
            {
                if (clanChatRefreshCoroutine != null) { StopCoroutine(clanChatRefreshCoroutine); clanChatRefreshCoroutine = null; }
            }
            if (tabIndex == 2)
            {
                if (globalChatRefreshCoroutine != null) { StopCoroutine(globalChatRefreshCoroutine); globalChatRefreshCoroutine = null; }
            }
        }

        private void SetChatHeader(Texture headerTexture, string headerName, bool showStatus)
        {
            // A null texture keeps the avatar already shown. Every caller in this file passes
            // null, so tab switches never change it here.
            if (headerTexture != null && chatHeaderAvatarRawImage != null)
                chatHeaderAvatarRawImage.texture = headerTexture;
            if (chatHeaderNameText != null)
                chatHeaderNameText.text = headerName ?? "";
            if (chatHeaderStatusObj != null)
                chatHeaderStatusObj.SetActive(showStatus);

            // Hiding the status also clears its text and makes its image transparent, so stale
            // status does not show when it is turned on again.
            if (!showStatus)
            {
                if (chatHeaderStatusText != null) chatHeaderStatusText.text = "";
                if (chatHeaderStatusRawImage != null) chatHeaderStatusRawImage.color = Color.clear;
            }
        }

        private void UpdateChatTabBarVisuals()
        {
            // All three tabs are reset to inactive first, and then only the current one is
            // highlighted. An index outside 0 to 2 leaves none highlighted.
            SetChatTabActive(lsItemTabImage, lsItemTabText, false);
            SetChatTabActive(clanChatItemTabImage, clanChatItemTabText, false);
            SetChatTabActive(allChatTabImage, allChatTabText, false);

            switch (currentChatTabIndex)
            {
                case 0: SetChatTabActive(lsItemTabImage, lsItemTabText, true); break;
                case 1: SetChatTabActive(clanChatItemTabImage, clanChatItemTabText, true); break;
                case 2: SetChatTabActive(allChatTabImage, allChatTabText, true); break;
            }
        }

        private void SetChatTabActive(Image img, Text txt, bool active)
        {
            // The label's current text is passed back to GameLocalization. A null label passes
            // null.
            GameLocalization.SetLocalizedText(txt, txt != null ? txt.text : null);
            if (img != null)
            {
                Color c = img.color;
                // The active tab gets the lower alpha, so its background is drawn at half the
                // opacity of the inactive ones.
                c.a = active ? 0.23529412f : 0.47058824f;
                img.color = c;
            }
            if (txt != null)
            {
                // Active labels are white, and inactive ones are mid-grey.
                txt.color = active ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
            }
        }

        private void OnChatSendClicked()
        {
            // Защита от дублирования: OnClick может сработать несколько раз
            if (_lastChatSendFrame == Time.frameCount) return;
            // The frame number is recorded, so a second click in the same frame is dropped.
            // Example: two calls in frame 500 send one message. A click in frame 501 sends again.
            _lastChatSendFrame = Time.frameCount;

            // The send goes to the current tab's method. An index other than 0 to 2 sends nothing.
            switch (currentChatTabIndex)
            {
                case 0: SendPrivateMessage(); break;
                case 1: SendClanChatMessage(); break;
                case 2: SendGlobalChatMessage(); break;
            }
        }

        private ScrollRect ResolveScrollRect(Transform content)
        {
            if (content == null) return null;
            // Unity's GetComponentInParent checks the content object itself and then its
            // ancestors. It returns null when no ScrollRect is found.
            return content.GetComponentInParent<ScrollRect>();
        }

    }
}
