/*
 * Drives the private and clan chat views of the menu: it loads messages over HTTP, caches them per
 * peer, renders them into the shared message container and sends private messages through the
 * socket server. allMessagesCache holds one list per peer, and privateMessages points at the list
 * of the open chat, so loads, sends and older-page fetches all change the same list that gets
 * redrawn. Renders are skipped when the message count and last-message key are unchanged, so
 * callers force a redraw by resetting the matching last-count field to -1 or by setting a scroll
 * flag. A background loop polls each chat card's peer, and peer header info, online status and the
 * local avatar are fetched alongside to fill the header, notifications and message rows. Clan chat
 * pages through the server by offset and page size, and dedups by user, time and text.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.Networking;
using System.Collections;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Fetches a peer's profile for the chat header, stores a usable nickname, caches the
        /// avatar sprite and shows it if that peer's chat is still open. privateChatPeerInfoLoading
        /// marks fetches in flight, and each exit path removes the id so a later call can try
        /// again.
        /// </summary>
        private IEnumerator FetchPrivateChatPeerHeaderInfoCoroutine(int userId)
        {
            // Ids of zero or below are ignored; Add returning false means a fetch for this id is
            // already running, so no duplicate request starts.
            if (userId <= 0 || !privateChatPeerInfoLoading.Add(userId)) yield break;
            string url = $"https://tallafen.ru/TS/get_user_info.php?user_id={userId}";
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                privateChatPeerInfoLoading.Remove(userId);
                yield break;
            }

            JObject obj;
            try
            {
                obj = JObject.Parse(www.downloadHandler.text);
            }
            catch (Exception e)
            {
                privateChatPeerInfoLoading.Remove(userId);
                Debug.LogWarning("[Menu] Failed to parse private chat peer info for " + userId + ": " + e.Message);
                yield break;
            }
            // The null-conditional chain turns a missing or different "status" value into a plain
            // failure rather than an exception.
            if (obj?["status"]?.ToString() != "success")
            {
                privateChatPeerInfoLoading.Remove(userId);
                yield break;
            }

            // A success reply without a "user" object is treated like a failure and clears the
            // in-flight mark.
            var u = obj["user"];
            if (u == null)
            {
                privateChatPeerInfoLoading.Remove(userId);
                yield break;
            }
            // Key names are tried in order and the first present one wins; with none of them
            // present the nickname becomes Player_{userId}.
            string nick = u["nickname"]?.ToString() ?? u["username"]?.ToString() ?? u["name"]?.ToString() ?? $"Player_{userId}";
            string avatarUrl = u["avatarUrl"]?.ToString() ?? u["avatar_url"]?.ToString() ?? u["profile_image"]?.ToString() ?? u["avatar"]?.ToString() ?? "";
            // A name that IsPlaceholderChatNickname flags for this id is not stored, so it cannot
            // replace a real name already in the map.
            if (!string.IsNullOrEmpty(nick) && !IsPlaceholderChatNickname(nick, userId))
            {
                UpdatePrivateChatPeerNickname(userId, nick);
            }
            if (!string.IsNullOrEmpty(avatarUrl))
            {
                if (!avatarUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    avatarUrl = "https://" + avatarUrl;
                Texture2D tex = null;
                yield return UnifiedImageCache.DownloadUrlCoroutine(avatarUrl, "avatar_", (Texture2D t) => tex = t);
                if (tex != null)
                {
                    // The sprite spans the whole texture with a centred pivot.
                    Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    privateChatAvatarCache[userId] = s;

                    // Checked after the download wait, because the user may have opened another
                    // chat or closed this one meanwhile.
                    if (privateChatUserId == userId && chatHeaderAvatarRawImage != null)
                    {
                        chatHeaderAvatarRawImage.texture = tex;
                    }
                }
            }
            privateChatPeerInfoLoading.Remove(userId);
        }

        /// <summary>
        /// Refreshes the header status text and indicator colour once a second while this peer's
        /// chat stays selected. The loop ends on its own once privateChatUserId changes, and
        /// ClosePrivateChatView also stops it directly. A missing PlayerStatusManager only skips
        /// that tick.
        /// </summary>
        private IEnumerator ChatHeaderStatusRoutine(int userId)
        {
            while (privateChatUserId == userId)
            {
                if (PlayerStatusManager.Instance != null)
                {
                    string status = PlayerStatusManager.Instance.GetPlayerStatus(userId);
                    Color statusColor = PlayerStatusManager.Instance.GetStatusColor(status);

                    if (chatHeaderStatusText != null)
                    {
                        chatHeaderStatusText.text = PlayerStatusManager.Instance.GetRussianStatus(status);
                        chatHeaderStatusText.color = statusColor;
                    }

                    if (chatHeaderStatusRawImage != null)
                    {
                        chatHeaderStatusRawImage.color = statusColor;
                    }
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Leaves the open conversation and returns to the chat list. Setting privateChatUserId to
        /// 0 makes the per-chat loops and visibility checks stop matching, and the render-guard
        /// fields are reset so the next DisplayPrivateMessages call cannot be skipped.
        /// </summary>
        private void ClosePrivateChatView()
        {
            privateChatUserId = 0;
            // -1 never equals a list count, so the skip check in DisplayPrivateMessages always
            // fails on the next call.
            privateMsgsLastCount = -1;
            privateMsgsLastKey = "";
            privateMsgsLastNotificationCount = -1;

            if (privateChatPollingCoroutine != null)
            {
                StopCoroutine(privateChatPollingCoroutine);
                privateChatPollingCoroutine = null;
            }

            if (chatHeaderStatusCoroutine != null)
            {
                StopCoroutine(chatHeaderStatusCoroutine);
                chatHeaderStatusCoroutine = null;
            }

            if (chatHeaderStatusObj != null)
            {
                chatHeaderStatusObj.SetActive(false);
            }

            if (chatConversationPanel != null)
            {
                chatConversationPanel.SetActive(false);
            }

            if (chatsViewPanel != null)
            {
                chatsViewPanel.SetActive(true);
            }
            // Removes the old conversation's message rows before the list view is shown again.
            ClearMessageContainer();

            SetChatHeader(null, "Чаты", false);
            SyncPrivateChatHighlightState();

            // Card reload runs as a coroutine, so the cards fill in over later frames rather than
            // within this call.
            StartCoroutine(WaitAndLoadPrivateChatCards());

            UpdateChatBackButtonVisibility();
        }

        /// <summary>
        /// Endless HTTP poll of every chat card's peer. It idles while the messages panel is hidden
        /// or while testServer reports it is ready to send, and otherwise loads each peer in turn,
        /// then waits backgroundMessagesPollInterval before the next pass.
        /// </summary>
        private IEnumerator BackgroundMessagesPollingRoutine()
        {
            while (true)
            {
                if (messagesPanel == null || !messagesPanel.activeInHierarchy)
                {
                    yield return new WaitForSeconds(backgroundMessagesPollInterval);
                    continue;
                }

                if (testServer != null && testServer.IsReadyToSend)
                {
                    yield return new WaitForSeconds(backgroundMessagesPollInterval);
                    continue;
                }

                // With no cards the loop retries after one second rather than the full interval.
                if (privateChatCards.Count == 0)
                {
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                // The ids are copied first, so cards added or removed during the yields below do
                // not disturb this pass.
                List<int> userIds = privateChatCards.Select(p => p.playerId).ToList();
                for (int i = 0; i < userIds.Count; i++)
                {
                    // Hiding the panel ends the pass early; remaining peers wait for the next
                    // pass.
                    if (messagesPanel == null || !messagesPanel.activeInHierarchy) break;

                    int userId = userIds[i];
                    // Each load is awaited, so only one peer's request is in flight from this loop
                    // at a time.
                    yield return StartCoroutine(LoadPrivateMessagesForUserCoroutine(userId));
                }

                yield return new WaitForSeconds(backgroundMessagesPollInterval);
            }
        }

        /// <summary>
        /// Fetches the newest page of up to 10 messages (offset 0) for one peer, merges it with the
        /// cache, records the load time, raises a notification for a new message in a chat that was
        /// not open, and redraws when the chat is open.
        /// </summary>
        private IEnumerator LoadPrivateMessagesForUserCoroutine(int chatUserId)
        {
            int currentUserId = ResolvePrivateChatUserId();
            // Both the logged-in user and the peer need a positive id; otherwise nothing is
            // requested.
            if (chatUserId <= 0 || currentUserId <= 0) yield break;


            // Per-peer guard, so the background loop and other callers never overlap a request for
            // the same peer.
            if (privateMessageLoadsInProgress.Contains(chatUserId))
            {
                yield break;
            }

            // Visibility before the request decides the throttle and the notification; it is
            // checked again after the request for the redraw.
            bool isOpenChat = IsPrivateChatVisible(chatUserId);


            // Only chats that are not open are throttled: a peer loaded 1.0 s ago is skipped, one
            // loaded 2.0 s ago is fetched again.
            if (!isOpenChat && lastMessageLoadTime.TryGetValue(chatUserId, out var lastLoad))
            {
                if ((DateTime.Now - lastLoad).TotalSeconds < 1.5)
                {
                    yield break;
                }
            }


            WWWForm form = new WWWForm();
            form.AddField("userId", currentUserId);
            form.AddField("chatUserId", chatUserId);
            form.AddField("limit", 10);
            form.AddField("offset", 0);


            privateMessageLoadsInProgress.Add(chatUserId);
            // Messages appended to the cache while the request runs sit past this index. For
            // example, with 10 cached and one sent during the wait, Skip(10) yields only the new
            // one, which is kept unless the page already has the same sender and text.
            int cachedAtStart = allMessagesCache.TryGetValue(chatUserId, out List<Message> cachedBefore) ? cachedBefore.Count : 0;

            using UnityWebRequest www = UnityWebRequest.Post("https://tallafen.ru/TS/get_messages.php", form);
            yield return www.SendWebRequest();


            // Cleared before parsing, so a parse error cannot leave the peer blocked for later
            // loads.
            privateMessageLoadsInProgress.Remove(chatUserId);

            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    MessageList messageList = JsonUtility.FromJson<MessageList>(www.downloadHandler.text);
                    List<Message> messagesToUse = (messageList != null && messageList.messages != null) ? messageList.messages : new List<Message>();
                    // The messages sent or received over the socket while the page loaded follow it.
                    if (allMessagesCache.TryGetValue(chatUserId, out List<Message> cachedNow))
                        messagesToUse.AddRange(cachedNow.Skip(cachedAtStart).Where(m => !messagesToUse.Any(f => f.sender_id == m.sender_id && f.content == m.content)));
                    bool isOpenChatNow = IsPrivateChatVisible(chatUserId);
                    bool keptOlderMessages = false;
                    // When older pages were loaded into the open chat, replacing the cache with
                    // page 0 would drop them. The first fetched message is looked up in the cache
                    // and everything before it is kept: with 20 cached and a match at index 10,
                    // the 10 older messages are put back in front.
                    if (isOpenChatNow && privateMessagesFetchOffset > 0 && messagesToUse.Count > 0 && allMessagesCache.TryGetValue(chatUserId, out List<Message> cachedMessages) && cachedMessages != null)
                    {
                        Message firstFetched = messagesToUse[0];
                        int firstIndex = cachedMessages.FindIndex(m => m != null && m.sender_id == firstFetched.sender_id && m.date == firstFetched.date && m.content == firstFetched.content);
                        if (firstIndex > 0)
                        {
                            messagesToUse.InsertRange(0, cachedMessages.GetRange(0, firstIndex));
                            keptOlderMessages = true;
                        }
                        else
                        {
                            // No match, or a match at index 0, means nothing older can be kept, so
                            // paging starts over from the newest page.
                            privateMessagesFetchOffset = 0;
                        }
                    }
                    // hasMore is taken from the server only when the list is just this page; with
                    // older messages kept, the flag from the older-page fetch stays.
                    if (isOpenChatNow && !keptOlderMessages)
                    {
                        privateMessagesFetchHasMore = messageList != null && messageList.hasMore;
                    }


                    // The cache entry is replaced by the merged list, so earlier holders of the
                    // old list no longer see updates.
                    allMessagesCache[chatUserId] = messagesToUse;
                    lastMessageLoadTime[chatUserId] = DateTime.Now;


                    // The newest message is judged only for chats that were not open when the load
                    // began.
                    if (!isOpenChat && messagesToUse.Count > 0)
                    {
                        Message lastMsg = messagesToUse[messagesToUse.Count - 1];

                        if (DateTime.TryParse(lastMsg.date, out DateTime lastMsgTime))
                        {

                            TimeZoneInfo moscowTimeInfo = FindMoscowTimeZone();
                            // The parsed date is converted from the zone returned by
                            // FindMoscowTimeZone into the local zone before being compared with
                            // the stored last-seen time.
                            DateTime lastMsgTimeLocal = TimeZoneInfo.ConvertTime(lastMsgTime, moscowTimeInfo, TimeZoneInfo.Local);

                            bool isNewMessage = false;
                            // The first successful load for a peer only records the time; a
                            // notification needs an earlier record and a strictly newer last
                            // message.
                            if (lastSeenMessageTime.TryGetValue(chatUserId, out DateTime lastSeen))
                            {
                                isNewMessage = lastMsgTimeLocal > lastSeen;
                            }


                            lastSeenMessageTime[chatUserId] = lastMsgTimeLocal;


                            if (isNewMessage)
                            {
                                // Without a known nickname the notification shows
                                // Player_{chatUserId}; the avatar is passed only if a sprite is
                                // cached.
                                string senderNick = privateChatNicknameMap.ContainsKey(chatUserId) ? privateChatNicknameMap[chatUserId] : $"Player_{chatUserId}";
                                Sprite senderAvatarSprite = null;
                                Texture2D senderAvatarTexture = null;

                                if (privateChatAvatarCache.TryGetValue(chatUserId, out Sprite cachedSprite) && cachedSprite != null)
                                {
                                    senderAvatarSprite = cachedSprite;
                                    senderAvatarTexture = cachedSprite.texture;
                                }

                                ShowNotificationForNewPrivateMessage(chatUserId, senderNick, lastMsg.content, senderAvatarSprite, senderAvatarTexture);
                            }
                        }
                        else
                        {
                            Debug.LogWarning("[Menu] Failed to parse message date: " + lastMsg.date);
                        }
                    }


                    if (isOpenChatNow)
                    {
                        // privateMessages now points at the same list stored in the cache, so
                        // later sends and merges change what is displayed.
                        privateMessages = messagesToUse;

                        // Setting this flag also forces DisplayPrivateMessages past its skip
                        // check.
                        privateChatScrollToBottom = true;
                        DisplayPrivateMessages();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("[Menu] LoadPrivateMessagesForUserCoroutine error for userId=" + chatUserId + ": " + ex.Message);
                }
            }
            else
            {
                Debug.LogWarning("[Menu] LoadPrivateMessagesForUserCoroutine FAILED for userId=" + chatUserId + ": " + www.error);
            }
        }

        /// <summary>
        /// Looks up the zone by its Windows id first and falls back to the IANA id on systems that
        /// lack it; a failure of the second lookup is not caught here.
        /// </summary>
        private static TimeZoneInfo FindMoscowTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Russian Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Europe/Moscow");
            }
        }

        /// <summary>
        /// True only when this peer is selected, tab 0 is active, and both the messages panel and
        /// the conversation panel are active in the hierarchy.
        /// </summary>
        private bool IsPrivateChatVisible(int chatUserId)
        {
            return privateChatUserId == chatUserId
                && currentChatTabIndex == 0
                && messagesPanel != null && messagesPanel.activeInHierarchy
                && chatConversationPanel != null && chatConversationPanel.activeInHierarchy;
        }

        /// <summary>
        /// Loads the next older page of 10 for the open chat and puts it in front of the cached
        /// list. It does nothing while another older fetch runs, when the server reported no more,
        /// or once the user has switched chats.
        /// </summary>
        private IEnumerator LoadOlderPrivateMessagesCoroutine(int chatUserId)
        {
            if (privateMessagesFetchLoading || !privateMessagesFetchHasMore || privateChatUserId != chatUserId)
                yield break;
            int currentUserId = ResolvePrivateChatUserId();
            if (currentUserId <= 0) yield break;
            privateMessagesFetchLoading = true;
            ScrollRect scroll = ResolveScrollRect(chatMessageContainer);
            // Unity's vertical normalized position runs from 0 at the bottom to 1 at the top; 1 is
            // the fallback with no scroll rect.
            float prevNorm = scroll != null ? scroll.verticalNormalizedPosition : 1f;
            int prevCount = privateMessages != null ? privateMessages.Count : 0;
            // The offset is advanced before the request, so a first call asks for offset 10; a
            // failed request rolls it back.
            privateMessagesFetchOffset += 10;
            WWWForm form = new WWWForm();
            form.AddField("userId", currentUserId);
            form.AddField("chatUserId", chatUserId);
            form.AddField("limit", 10);
            form.AddField("offset", privateMessagesFetchOffset);
            UnityWebRequest www = UnityWebRequest.Post("https://tallafen.ru/TS/get_messages.php", form);
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                MessageList messageList = JsonUtility.FromJson<MessageList>(www.downloadHandler.text);
                List<Message> newMessages = (messageList != null && messageList.messages != null) ? messageList.messages : new List<Message>();
                privateMessagesFetchHasMore = messageList != null && messageList.hasMore;
                if (newMessages.Count > 0)
                {

                    List<Message> existingMessages;
                    if (!allMessagesCache.TryGetValue(chatUserId, out existingMessages))
                    {
                        existingMessages = new List<Message>();
                        allMessagesCache[chatUserId] = existingMessages;
                    }
                    // The page is inserted into the cached list in place, so privateMessages and
                    // the cache stay the same list.
                    existingMessages.InsertRange(0, newMessages);


                    privateMessages = existingMessages;
                    // Forces a full redraw, since the last message and so the skip key may not
                    // have changed.
                    privateMsgsLastCount = -1;
                    privateChatPreserveScroll = true;
                    privateChatPreserveScrollNorm = prevNorm;
                    DisplayPrivateMessages();
                    if (scroll != null)
                    {
                        // One frame is waited and canvases forced so the new rows have a layout
                        // before the position is nudged: with prevNorm 0.5, 10 added and 40 in
                        // total, the position becomes 0.5 + 10/40 × 0.3 = 0.575.
                        yield return null;
                        Canvas.ForceUpdateCanvases();
                        int added = privateMessages.Count - prevCount;
                        if (added > 0 && privateMessages.Count > 0)
                        {
                            scroll.verticalNormalizedPosition = Mathf.Clamp01(prevNorm + (float)added / privateMessages.Count * 0.3f);
                        }
                    }
                }
                else
                {
                    // An empty page ends paging even if hasMore was set.
                    privateMessagesFetchHasMore = false;
                }
            }
            else
            {
                // A failed request undoes the earlier increment, never going below 0.
                privateMessagesFetchOffset = Mathf.Max(0, privateMessagesFetchOffset - 10);
            }
            // Reached on every path after the request, so a failure does not block later
            // older-page fetches.
            privateMessagesFetchLoading = false;
        }

        /// <summary>
        /// Rebuilds every row of the open private chat from privateMessages. The call is skipped
        /// when the count and last-message key match the last render and no scroll flag is set;
        /// otherwise the container is cleared, rows are created, one pending scroll action runs,
        /// and the chat card preview is updated.
        /// </summary>
        private void DisplayPrivateMessages()
        {
            if (chatMessageContainer == null || chatMessagePrefab == null)
            {
                return;
            }

            if (privateMessages == null)
            {
                Debug.LogWarning("[Menu] DisplayPrivateMessages: privateMessages is null.");
                return;
            }

            int currentUserId = ResolvePrivateChatUserId();
            if (currentUserId <= 0)
            {
                Debug.LogWarning("[Menu] DisplayPrivateMessages: current user ID is unavailable.");
                return;
            }

            // Own messages may need the local avatar; a newly found avatar schedules another
            // redraw through RefreshPrivateChatAfterLocalAvatarLoad.
            EnsureLocalChatAvatarLoaded();


            // The key joins sender id and date of the last message, so a message of the same count
            // but different last message still triggers a redraw.
            string lastMsgKey = privateMessages.Count > 0 ? privateMessages[privateMessages.Count - 1].sender_id.ToString() + privateMessages[privateMessages.Count - 1].date : "";
            if (privateMessages.Count == privateMsgsLastCount && lastMsgKey == privateMsgsLastKey && !privateChatScrollToBottom && !privateChatPreserveScroll)
                return;

            privateMsgsLastCount = privateMessages.Count;
            privateMsgsLastKey = lastMsgKey;

            ClearMessageContainer();

            // The local nickname comes from the profile manager when present, else from the stored
            // PlayerName value.
            string localNick = ProfileManager.instance != null ? ProfileManager.instance.GetNickname() : SessionManager.GetStoredString("PlayerName", "");
            foreach (var message in privateMessages)
            {
                var msgGO = Instantiate(chatMessagePrefab, chatMessageContainer);
                var item = msgGO.GetComponent<TallaFen.TS.Accounts.MessageItem>();
                if (item == null) continue;

                bool isOwnMessage = (message.sender_id == currentUserId);
                Sprite senderAvatar = null;
                if (privateChatAvatarCache.TryGetValue(message.sender_id, out var cached))
                {
                    senderAvatar = cached;
                }

                // Nickname order is the nickname map first, then for own messages the local
                // nickname or a literal fallback, and for anyone else a fixed literal.
                string senderNick = "Неизвестный";
                if (privateChatNicknameMap.TryGetValue(message.sender_id, out string resolvedNick))
                {
                    senderNick = resolvedNick;
                }
                else if (isOwnMessage)
                {
                    senderNick = string.IsNullOrEmpty(localNick) ? "Вы" : localNick;
                }

                item.SetMessageData(senderAvatar, senderNick, FormatChatDate(message.date), message.content, message.sender_id);
                if (isOwnMessage)
                {
                    item.SetNicknameColor(Color.green);
                }
            }

            // Scrolling to the bottom wins over preserving position; each flag is cleared once
            // used so it applies to one render only.
            if (privateChatScrollToBottom)
            {
                privateChatScrollToBottom = false;
                StartCoroutine(ChatScrollToBottom());
            }
            else if (privateChatPreserveScroll)
            {
                float norm = privateChatPreserveScrollNorm;
                privateChatPreserveScroll = false;
                StartCoroutine(ChatPreserveScrollPosition(norm));
            }

            if (privateMessages.Count > 0)
            {
                var lastMsg = privateMessages[privateMessages.Count - 1];
                // The card preview is set for the open chat's peer, with the text of the last
                // message whoever sent it.
                UpdatePlayerCardLastMessage(privateChatUserId, lastMsg.content);
            }
        }

        /// <summary>
        /// Shows a private message at once in the open chat, then sends it through testServer. It
        /// does nothing with empty input, no open chat, a socket not ready to send, or no valid
        /// local user id.
        /// </summary>
        private void SendPrivateMessage()
        {
            if (chatInputField == null || string.IsNullOrEmpty(chatInputField.text))
                return;
            if (privateChatUserId == 0)
                return;

            if (testServer == null || !testServer.IsReadyToSend)
            {
                return;
            }

            string content = chatInputField.text;
            int currentUserId = ResolvePrivateChatUserId();
            if (currentUserId <= 0)
            {
                Debug.LogWarning("[Menu] SendPrivateMessage: current user ID is unavailable.");
                return;
            }

            Message newMsg = new Message
            {
                sender_id = currentUserId,
                receiver_id = privateChatUserId,
                content = content,
                date = System.DateTime.UtcNow.ToString("o")
            };

            // Appending to the cached list is what lets a load already in flight pick this message
            // up in its merge step.
            List<Message> messagesToUpdate;
            if (!allMessagesCache.TryGetValue(privateChatUserId, out messagesToUpdate))
            {
                messagesToUpdate = new List<Message>();
                allMessagesCache[privateChatUserId] = messagesToUpdate;
            }
            messagesToUpdate.Add(newMsg);

            privateMessages = messagesToUpdate;

            privateChatScrollToBottom = true;
            DisplayPrivateMessages();

            var msg = new JObject
            {
                ["type"] = "chat_private_send",
                ["toUserId"] = privateChatUserId,
                ["content"] = content
            };

            // The callback ignores the result, so the message stays shown and cached whether or
            // not sending worked.
            testServer.SendServerMessage(msg, (ok) => { });


            chatInputField.text = "";

            // Updates the stored card data and the visible card text for this peer.
            UpdatePlayerCardLastMessage(privateChatUserId, content);
        }

        /// <summary>
        /// Makes the local user's avatar available to both chat caches. A non-default sprite
        /// already shown by the profile manager is used directly; otherwise the stored profile
        /// image URL, or the given fallback, is downloaded. Repeated failed attempts with the same
        /// user, avatar version and URL are held off for 5 seconds of unscaled time.
        /// </summary>
        private void EnsureLocalChatAvatarLoaded(string fallbackAvatarUrl = null)
        {
            ProfileManager profileManager = ProfileManager.instance;
            int currentUserId = ResolvePrivateChatUserId();
            if (currentUserId <= 0)
            {
                return;
            }

            Sprite loadedAvatar = profileManager != null && profileManager.avatarImage != null
                ? profileManager.avatarImage.sprite
                : null;
            Sprite defaultAvatar = UnifiedImageCache.GetDefaultAvatarSprite();
            if (loadedAvatar != null && loadedAvatar != defaultAvatar)
            {
                // Only a changed sprite triggers a refresh, so repeated calls from
                // DisplayPrivateMessages do not loop into endless redraws.
                bool avatarChanged = !privateChatAvatarCache.TryGetValue(currentUserId, out Sprite cachedAvatar)
                    || cachedAvatar != loadedAvatar;
                privateChatAvatarCache[currentUserId] = loadedAvatar;
                clanChatAvatarCache[currentUserId.ToString()] = loadedAvatar;
                // Having a real avatar clears the record of any earlier download attempt and its
                // retry delay.
                _localChatAvatarAttemptUserId = 0;
                _localChatAvatarAttemptVersion = -1;
                _localChatAvatarAttemptUrl = null;
                _localChatAvatarRetryAfter = 0f;

                if (avatarChanged)
                {
                    // Both render guards are reset, so whichever chat tab is active redraws with
                    // the new avatar.
                    privateMsgsLastCount = -1;
                    clanMsgsLastCount = -1;
                    StartCoroutine(RefreshPrivateChatAfterLocalAvatarLoad(currentUserId));
                }
                return;
            }

            string avatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");
            if (string.IsNullOrEmpty(avatarUrl))
                avatarUrl = fallbackAvatarUrl;
            // A cached non-default avatar is kept; a cached default is replaced only when a URL is
            // known.
            if (privateChatAvatarCache.TryGetValue(currentUserId, out Sprite existingAvatar)
                && existingAvatar != null)
            {
                if (existingAvatar != defaultAvatar || string.IsNullOrEmpty(avatarUrl))
                    return;
            }

            if (string.IsNullOrEmpty(avatarUrl))
                return;

            int avatarVersion = SessionManager.GetStoredInt("AvatarVersion", 0);
            // The same attempt within its retry window is skipped; a new user, avatar version or
            // URL retries at once.
            if (_localChatAvatarAttemptUserId == currentUserId
                && _localChatAvatarAttemptVersion == avatarVersion
                && _localChatAvatarAttemptUrl == avatarUrl
                && Time.unscaledTime < _localChatAvatarRetryAfter)
            {
                return;
            }

            // In-flight guard per user, so only one download runs at a time.
            if (!_localChatAvatarLoading.Add(currentUserId))
                return;
            _localChatAvatarAttemptUserId = currentUserId;
            _localChatAvatarAttemptVersion = avatarVersion;
            _localChatAvatarAttemptUrl = avatarUrl;

            StartCoroutine(MessageItem.LoadAvatarCached(avatarUrl, currentUserId.ToString(), (Sprite sprite) =>
            {
                _localChatAvatarLoading.Remove(currentUserId);
                // A null result or the default sprite counts as a failure for the retry rule,
                // although a non-null default is still cached.
                bool loadedRealAvatar = sprite != null && sprite != defaultAvatar;
                if (sprite != null)
                {
                    privateChatAvatarCache[currentUserId] = sprite;
                    clanChatAvatarCache[currentUserId.ToString()] = sprite;
                }
                // Success clears the retry delay; failure blocks the same attempt for 5 seconds.
                _localChatAvatarRetryAfter = loadedRealAvatar
                    ? 0f
                    : Time.unscaledTime + 5f;
                if (loadedRealAvatar)
                {
                    StartCoroutine(RefreshPrivateChatAfterLocalAvatarLoad(currentUserId));
                }
            }, avatarVersion));
        }

        /// <summary>
        /// Waits one frame, then redraws the active chat tab if the same user is still logged in:
        /// tab 0 with an open private chat, or tab 1 for clan chat.
        /// </summary>
        private IEnumerator RefreshPrivateChatAfterLocalAvatarLoad(int userId)
        {
            yield return null;
            if (ResolvePrivateChatUserId() != userId)
                yield break;

            if (currentChatTabIndex == 0 && privateChatUserId > 0)
            {
                privateMsgsLastCount = -1;
                DisplayPrivateMessages();
            }
            else if (currentChatTabIndex == 1)
            {
                clanMsgsLastCount = -1;
                DisplayClanMessages();
            }
        }

        /// <summary>
        /// Sets the last-message text on the stored card data and on the first visible card of this
        /// peer, and reapplies that card's highlight.
        /// </summary>
        private void UpdatePlayerCardLastMessage(int userId, string lastMessage)
        {
            PlayerCardData card = privateChatCards.Find(c => c != null && c.playerId == userId);
            if (card != null)
            {
                card.lastMessage = lastMessage;
            }

            if (chatCardsContainer == null) return;

            for (int i = 0; i < chatCardsContainer.childCount; i++)
            {
                var cardGO = chatCardsContainer.GetChild(i);
                var cardItem = cardGO.GetComponent<TallaFen.TS.Accounts.PlayerCardItem>();
                if (cardItem != null && cardItem.playerId == userId)
                {

                    // Empty text shows a fixed placeholder; text longer than GLOBAL_CHAT_POOL_SIZE
                    // characters is cut to that length with "..." added.
                    string truncated = string.IsNullOrEmpty(lastMessage) ? "Нет сообщений" : ((lastMessage.Length > GLOBAL_CHAT_POOL_SIZE) ? (lastMessage.Substring(0, GLOBAL_CHAT_POOL_SIZE) + "...") : lastMessage);
                    if (cardItem.lastMessageText != null)
                    {
                        cardItem.lastMessageText.text = truncated;
                    }

                    cardItem.SetActiveChatHighlight(userId == privateChatHighlightedUserId);
                    break;
                }
            }
        }

        /// <summary>
        /// Fills in the clan id from the membership endpoint when it is not known yet. The id comes
        /// from the clan's id field or, failing that, clan_id, and is assigned through
        /// CurrentClanId. On any failure the id stays empty, and LoadClanMessagesCoroutine stops.
        /// </summary>
        private IEnumerator EnsureClanIdLoaded()
        {
            if (!string.IsNullOrEmpty(currentClanId))
                yield break;
            if (ProfileManager.instance == null || ProfileManager.instance.userId <= 0)
                yield break;

            string url = "https://vps.tallafen.ru:8888" + $"/api/clans/membership?userId={ProfileManager.instance.userId}";
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var resp = JsonUtility.FromJson<ClanMembershipResponse>(www.downloadHandler.text);
                    if (resp != null && resp.inClan && resp.clan != null)
                    {
                        string cid = resp.clan.id ?? resp.clan.clan_id;
                        if (!string.IsNullOrEmpty(cid))
                            CurrentClanId = cid;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Starts the clan load without waiting for it.
        /// </summary>
        private void LoadClanMessages(bool scrollToBottom = false, bool loadOlder = false)
        {
            StartCoroutine(LoadClanMessagesCoroutine(scrollToBottom, loadOlder));
        }

        /// <summary>
        /// Key of user id, creation time and text joined by "|"; a null message gives an empty key.
        /// </summary>
        private static string ClanMessageDedupKey(ClanMessage m)
        {
            if (m == null) return "";
            return m.user_id + "|" + m.created_at + "|" + m.content;
        }

        /// <summary>
        /// Adds a clan message unless it is already present. Scanning runs from the newest end: an
        /// equal dedup key rejects it, and a message with the same user and text but another time
        /// counts as the same one, so its non-empty time, image and nickname are copied onto the
        /// existing entry instead.
        /// </summary>
        private bool TryAddClanMessage(ClanMessage msg)
        {
            if (msg == null) return false;
            for (int i = unifiedClanMessages.Count - 1; i >= 0; i--)
            {
                ClanMessage existing = unifiedClanMessages[i];
                if (existing == null) continue;
                if (ClanMessageDedupKey(existing) == ClanMessageDedupKey(msg))
                    return false;
                if (existing.user_id == msg.user_id && existing.content == msg.content)
                {
                    if (!string.IsNullOrEmpty(msg.created_at))
                        existing.created_at = msg.created_at;
                    if (!string.IsNullOrEmpty(msg.profile_image))
                        existing.profile_image = msg.profile_image;
                    if (!string.IsNullOrEmpty(msg.nickname))
                        existing.nickname = msg.nickname;
                    return false;
                }
            }
            unifiedClanMessages.Add(msg);
            return true;
        }

        /// <summary>
        /// Loads a page of clan messages. A fresh load resets the offset and clears the list; an
        /// older load advances the offset by one page and puts the page in front. Only one fetch
        /// runs at a time, and older loads stop once clanChatAllLoaded is set.
        /// </summary>
        private IEnumerator LoadClanMessagesCoroutine(bool scrollToBottom, bool loadOlder = false)
        {
            if (clanChatFetchLoading)
                yield break;
            if (loadOlder && clanChatAllLoaded)
                yield break;
            if (string.IsNullOrEmpty(currentClanId))
            {
                yield return StartCoroutine(EnsureClanIdLoaded());
            }
            if (string.IsNullOrEmpty(currentClanId))
                yield break;
            if (!loadOlder)
            {
                clanChatOffset = 0;
                clanChatAllLoaded = false;
                unifiedClanMessages.Clear();
            }
            else
            {
                clanChatOffset += clanChatPageSize;
            }
            clanChatFetchLoading = true;

            ScrollRect scroll = ResolveScrollRect(chatMessageContainer);
            float prevNorm = scroll != null ? scroll.verticalNormalizedPosition : 1f;
            int prevCount = unifiedClanMessages.Count;

            string url = $"https://tallafen.ru/TS/get_clan_messages.php?clan_id={currentClanId}&offset={clanChatOffset}&limit={clanChatPageSize}";
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                yield return www.SendWebRequest();
                // The fetch flag is cleared as soon as the response arrives, before parsing, so
                // any early exit below leaves loading possible.
                clanChatFetchLoading = false;
                if (www.result != UnityWebRequest.Result.Success)
                {
                    // A failed older load rolls the offset back by one page, never below 0.
                    if (loadOlder)
                        clanChatOffset = Mathf.Max(0, clanChatOffset - clanChatPageSize);
                    yield break;
                }
                ClanMessageList list = JsonUtility.FromJson<ClanMessageList>(www.downloadHandler.text);
                Debug.Log(string.Format("[ClanChat] load offset={0} count={1} hasMore={2} loadOlder={3}", clanChatOffset, (((list != null) ? list.messages?.Count : null)) ?? 0, (((list != null) ? new bool?(list.hasMore) : null)), loadOlder));
                // An empty or unreadable page marks everything as loaded, and an older load also
                // rolls its offset back.
                if (list == null || list.messages == null || list.messages.Count == 0)
                {
                    clanChatAllLoaded = true;
                    if (loadOlder)
                        clanChatOffset = Mathf.Max(0, clanChatOffset - clanChatPageSize);
                    yield break;
                }
                if (loadOlder)
                {
                    // Walking backwards and inserting at 0 keeps the page's order: [a, b, c] is
                    // inserted as c, then b, then a, giving [a, b, c, ...].
                    for (int i = list.messages.Count - 1; i >= 0; i--)
                    {
                        ClanMessage msg = list.messages[i];
                        if (!unifiedClanMessages.Exists(m => ClanMessageDedupKey(m) == ClanMessageDedupKey(msg)))
                            unifiedClanMessages.Insert(0, msg);
                    }
                }
                else
                {
                    foreach (ClanMessage msg in list.messages)
                        TryAddClanMessage(msg);
                }
                // A page shorter than the page size means the end was reached; a full page defers
                // to the server's hasMore, so with a page size of 20, 20 returned and hasMore
                // false, all is loaded.
                clanChatAllLoaded = list.messages.Count < clanChatPageSize;
                if (!clanChatAllLoaded && list.messages.Count >= clanChatPageSize)
                    clanChatAllLoaded = !list.hasMore;
            }
            // Forces DisplayClanMessages to redraw rather than skip.
            clanMsgsLastCount = -1;
            DisplayClanMessages();
            // Older loads nudge the scroll position by the same formula as older private messages;
            // fresh loads may scroll to the bottom instead.
            if (loadOlder && scroll != null)
            {
                yield return null;
                Canvas.ForceUpdateCanvases();
                int added = unifiedClanMessages.Count - prevCount;
                if (added > 0 && unifiedClanMessages.Count > 0)
                {
                    scroll.verticalNormalizedPosition = Mathf.Clamp01(prevNorm + (float)added / unifiedClanMessages.Count * 0.3f);
                }
            }
            else if (scrollToBottom)
            {
                StartCoroutine(ChatScrollToBottom());
            }
        }
    }
}
