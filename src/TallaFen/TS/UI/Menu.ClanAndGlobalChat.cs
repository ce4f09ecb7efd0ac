/*
 * Runs the clan and global chat tabs of the menu: fetching message pages over HTTP, merging
 * messages that arrive over the game's socket connection, and redrawing the message list. Clan
 * messages collect in unifiedClanMessages through TryAddClanMessage, and global messages collect
 * in globalMessages, deduplicated by GlobalMessageDedupKey. Each display method destroys and
 * rebuilds every row from its list, filling avatars from a cache or loading them in coroutines.
 * HTTP polling runs only while the socket is not ready to send. Overlapping fetches are blocked by
 * the clanChatFetchLoading and globalChatFetchLoading flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TallaFen.TS;
using TallaFen.TS.Accounts;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.UI;
using TallaFen.TS.Clan;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Notifications;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Slider = UnityEngine.UI.Slider;
using Newtonsoft.Json.Linq;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        private IEnumerator RefreshClanChatNewMessagesCoroutine()
        {
            // The flag keeps a second poll from starting while a request is still in flight. A
            // missing clan id ends the poll quietly, and the auto-refresh loop tries again on its
            // next tick.
            if (clanChatFetchLoading) yield break;
            if (string.IsNullOrEmpty(currentClanId)) yield break;
            clanChatFetchLoading = true;

            // This is read before any redraw, because adding rows changes the content height and
            // would make the check report false afterwards.
            bool wasNearBottom = IsChatScrollNearBottom();

            // Clan chat: только latest (offset=0) — новые сообщения, без пагинации
            string url = $"https://tallafen.ru/TS/get_clan_messages.php?clan_id={currentClanId}&offset=0&limit={clanChatPageSize}";
            using UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            // The flag is cleared as soon as the request returns, before the success check, so a
            // failed request cannot block all later polls.
            clanChatFetchLoading = false;
            if (www.result != UnityWebRequest.Result.Success) yield break;

            ClanMessageList list = JsonUtility.FromJson<ClanMessageList>(www.downloadHandler.text);
            if (list?.messages == null) yield break;

            // The count taken before merging is the only change signal here. If TryAddClanMessage
            // accepted nothing, the list is left untouched and no redraw happens.
            int prevCount = unifiedClanMessages.Count;
            foreach (ClanMessage msg in list.messages)
            {
                TryAddClanMessage(msg);
            }

            if (unifiedClanMessages.Count == prevCount) yield break;
            // Setting the count to -1 guarantees that the count-and-key shortcut in
            // DisplayClanMessages misses, so the redraw always runs.
            clanMsgsLastCount = -1;
            DisplayClanMessages();

            // The view auto-scrolls only if the reader was already near the bottom, so someone
            // reading older messages is not pulled away.
            if (wasNearBottom) StartCoroutine(ChatScrollToBottom());
        }

        private void DisplayClanMessages()
        {
            if (chatMessageContainer == null || chatMessagePrefab == null) return;

            // The redraw key is the last message's user id and timestamp joined with no separator.
            // Together with the count, it lets a repeated call with an unchanged list return
            // without rebuilding.
            string lastKey = unifiedClanMessages.Count > 0 ? unifiedClanMessages[^1].user_id + unifiedClanMessages[^1].created_at : "";
            if (unifiedClanMessages.Count == clanMsgsLastCount && lastKey == clanMsgsLastKey) return;
            clanMsgsLastCount = unifiedClanMessages.Count;
            clanMsgsLastKey = lastKey;

            // Every row is destroyed and recreated each time. No row is updated in place.
            ClearMessageContainer();

            int localUserId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;

            foreach (ClanMessage msg in unifiedClanMessages)
            {
                GameObject messageObj = Instantiate(chatMessagePrefab, chatMessageContainer);
                MessageItem item = messageObj.GetComponent<MessageItem>();
                if (item == null) continue;

                // A user id that fails to parse becomes 0, and 0 turns off all the nickname and
                // avatar sharing with the private-chat caches below.
                int.TryParse(msg.user_id, out int parsedId);
                // Nicknames seen in clan chat are copied into the private-chat map only when it
                // has none for that user, so an existing entry is never overwritten.
                if (parsedId != 0 && !privateChatNicknameMap.ContainsKey(parsedId) && !string.IsNullOrEmpty(msg.nickname))
                    privateChatNicknameMap[parsedId] = msg.nickname;

                // A cached sprite counts as a hit only if it is not null and not the default
                // avatar. A placeholder stored by an earlier failed load therefore triggers a new
                // download on the next redraw.
                if (clanChatAvatarCache.TryGetValue(msg.user_id, out Sprite cachedAvatar)
                    && cachedAvatar != null && cachedAvatar != UnifiedImageCache.GetDefaultAvatarSprite())
                {
                    if (parsedId != 0 && !privateChatAvatarCache.ContainsKey(parsedId))
                        privateChatAvatarCache[parsedId] = cachedAvatar;
                    item.SetMessageData(cachedAvatar, msg.nickname, FormatChatDate(msg.created_at), msg.content, parsedId);
                }
                else
                {
                    // The row is shown at once without an avatar. The texture is filled in later
                    // by the callback below, when the load finishes.
                    item.SetMessageData(null, msg.nickname, FormatChatDate(msg.created_at), msg.content, parsedId);
                    string avatarUrl = msg.profile_image;
                    // If the server gives no image for the local user's own message, the stored
                    // profile image URL is used instead.
                    if (parsedId == localUserId && string.IsNullOrEmpty(avatarUrl))
                        avatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");
                    // Only the local user's avatar carries a version number, so a changed own
                    // avatar gets a new cache entry. Every other user loads with version 0.
                    int avatarVersion = parsedId == localUserId ? SessionManager.GetStoredInt("AvatarVersion", 0) : 0;
                    StartCoroutine(MessageItem.LoadAvatarCached(avatarUrl, msg.user_id, (Sprite sprite) =>
                    {
                        // The result is stored even when it is null or the default sprite. The hit
                        // check above rejects those, so such users are fetched again.
                        clanChatAvatarCache[msg.user_id] = sprite;
                        // Private chat receives the sprite only if it has no real avatar for that
                        // user yet, so a null or default sprite never replaces a real one.
                        if (parsedId != 0 && sprite != null && (!privateChatAvatarCache.TryGetValue(parsedId, out var existing)
                            || existing == null || existing == UnifiedImageCache.GetDefaultAvatarSprite()))
                            privateChatAvatarCache[parsedId] = sprite;
                        // By the time this callback runs, a later redraw may have destroyed the
                        // row. Unity's null comparison on destroyed objects makes this check skip
                        // it.
                        if (item != null && item.avatarImage != null)
                            item.avatarImage.texture = sprite != null ? sprite.texture : null;
                    }, avatarVersion));
                }

                if (parsedId == localUserId)
                    item.SetNicknameColor(Color.green);
            }
        }

        private IEnumerator ClanChatAutoRefresh()
        {
            if (string.IsNullOrEmpty(currentClanId))
            {
                // The loop waits for the clan id lookup to finish before its first tick. If the id
                // is still empty afterwards, each tick skips at the empty-id check below.
                yield return StartCoroutine(EnsureClanIdLoaded());
            }

            while (true)
            {
                // While the socket is ready, the loop wakes every 20 seconds but skips the fetch.
                // Once the socket stops being ready, polling falls to every 5 seconds over HTTP.
                float interval = testServer != null && testServer.IsReadyToSend ? 20f : 5f;
                yield return new WaitForSeconds(interval);
                if (messagesPanel == null || !messagesPanel.activeInHierarchy) continue;
                if (currentChatTabIndex != 1) continue;
                if (string.IsNullOrEmpty(currentClanId)) continue;
                if (testServer != null && testServer.IsReadyToSend) continue; // при активном WS не рефетчим по HTTP
                // The nested enumerator is yielded directly, so the next wait starts only after
                // the fetch has finished.
                yield return RefreshClanChatNewMessagesCoroutine();
            }
        }

        private void SendClanChatMessage()
        {
            if (string.IsNullOrEmpty(currentClanId)) return;
            if (chatInputField == null || string.IsNullOrEmpty(chatInputField.text)) return;

            string messageText = chatInputField.text;
            // If the socket is not ready, the method returns before the input is cleared, so the
            // typed text is kept for another try.
            if (testServer == null || !testServer.IsReadyToSend) return;

            int senderId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
            // The sender's name comes from the private-chat nickname map first, then the
            // multiplayer player name, and finally a fixed literal.
            string senderNickname = senderId != 0 && privateChatNicknameMap.TryGetValue(senderId, out var localNick) ? localNick
                : (!string.IsNullOrEmpty(MultiplayerNetwork.playerName) ? MultiplayerNetwork.playerName : "Я");

            ClanMessage localMessage = new ClanMessage
            {
                user_id = senderId.ToString(),
                nickname = senderNickname,
                profile_image = SessionManager.GetStoredString("ProfileImageUrl", ""),
                content = messageText,
                created_at = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // The message is added to the list and shown before the server is contacted. A redraw
            // happens only if TryAddClanMessage accepted it.
            if (TryAddClanMessage(localMessage))
            {
                DisplayClanMessages();
            }

            StartCoroutine(ChatScrollToBottom());

            JObject data = new JObject
            {
                ["type"] = "chat_clan_send",
                ["clanId"] = currentClanId,
                ["content"] = messageText
            };
            // The send result is ignored, so a failed send leaves the local copy in the list.
            testServer.SendServerMessage(data, success => { });

            chatInputField.text = "";
        }

        private void InitGlobalChatPool()
        {
            // Any objects already in the pool are dropped from the stack without being destroyed,
            // and GLOBAL_CHAT_POOL_SIZE new inactive rows are created under the message container.
            globalChatPool.Clear();
            if (chatMessagePrefab == null || chatMessageContainer == null) return;
            for (int i = 0; i < GLOBAL_CHAT_POOL_SIZE; i++)
            {
                GameObject obj = Instantiate(chatMessagePrefab, chatMessageContainer);
                obj.SetActive(false);
                globalChatPool.Push(obj);
            }
        }

        private GameObject GetGlobalPooledMessage()
        {
            // When the pool is empty, a new row is created instead of failing, so callers always
            // receive an object.
            if (globalChatPool.Count > 0)
                return globalChatPool.Pop();
            return Instantiate(chatMessagePrefab, chatMessageContainer);
        }

        private void ReturnGlobalMessageToPool(GameObject obj)
        {
            // The row is deactivated before it goes back on the stack, so a pooled object is never
            // visible.
            obj.SetActive(false);
            globalChatPool.Push(obj);
        }

        /// <param name="loadOlder">true – догрузить историю выше (offset += limit), список не очищать</param>
        private void LoadGlobalMessages(bool scrollToBottom = false, bool loadOlder = false)
        {
            StartCoroutine(LoadGlobalMessagesCoroutine(scrollToBottom, loadOlder));
        }

        /// <summary>Стабильный ключ для сравнения двух сообщений глобального чата по контенту (без создания снимка списка).</summary>
        private static string GlobalMessageDedupKey(GlobalMessage m)
        {
            // A null message gives an empty key. In a HashSet, every null message therefore counts
            // as one single entry.
            if (m == null) return "";
            return string.Format("{0}|{1}|{2}", m.user_id, m.created_at, m.content);
        }

        private IEnumerator LoadGlobalMessagesCoroutine(bool scrollToBottom, bool loadOlder = false)
        {
            // Loading older history stops once a short or empty page has marked the history as
            // complete.
            if (globalChatFetchLoading) yield break;
            if (loadOlder && globalChatAllLoaded) yield break;

            if (!loadOlder)
            {
                // A fresh load resets paging and empties the list before the request is sent.
                // Socket messages that arrive during the request land in the emptied list.
                globalChatOffset = 0;
                globalChatAllLoaded = false;
                globalMessages.Clear();
            }
            else
            {
                // Paging moves forward by one page. For example, with a limit of 50 the offset
                // goes from 0 to 50, and the failure paths below move it back.
                globalChatOffset += globalChatLimit;
            }

            globalChatFetchLoading = true;

            ScrollRect scroll = ResolveScrollRect(chatMessageContainer);
            // When there is no scroll rect, the position defaults to 1, which is the top in
            // Unity's normalized vertical scale.
            float prevNorm = scroll != null ? scroll.verticalNormalizedPosition : 1f;
            int prevCount = globalMessages.Count;

            string url = string.Format("https://tallafen.ru/TS/get_global_messages.php?offset={0}&limit={1}", globalChatOffset, globalChatLimit);
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            globalChatFetchLoading = false;

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[GlobalChat] load failed: " + www.error);
                if (loadOlder)
                    globalChatOffset = Mathf.Max(0, globalChatOffset - globalChatLimit);
                yield break;
            }

            string json = www.downloadHandler?.text ?? "";
            GlobalMessageList response = null;
            try
            {
                response = JsonUtility.FromJson<GlobalMessageList>(json);
            }
            catch (Exception e)
            {
                Debug.LogError("[GlobalChat] parse error: " + e.Message + " body=" + json);
            }
            // A parse error or a missing messages field leaves an empty list, which the code below
            // treats as the end of history.
            List<GlobalMessage> fetched = response?.messages ?? new List<GlobalMessage>();
            Debug.Log($"[GlobalChat] load offset={globalChatOffset} count={fetched.Count} loadOlder={loadOlder}");
            // A fresh load emptied the list when it began: the messages that came over the socket meanwhile follow the page.
            if (!loadOlder)
                fetched.AddRange(globalMessages.Where(m => !fetched.Any(f => f.user_id == m.user_id && f.content == m.content)));
            // An empty result marks history as complete. For an older page, the offset is also
            // rolled back. For a fresh load, the view is redrawn empty.
            if (fetched.Count == 0)
            {
                globalChatAllLoaded = true;
                if (loadOlder) globalChatOffset = Mathf.Max(0, globalChatOffset - globalChatLimit);
                if (!loadOlder) { globalMessages.Clear(); DisplayGlobalMessages(); }
                if (scrollToBottom) StartCoroutine(ChatScrollToBottom());
                yield break;
            }

            if (loadOlder)
            {
                var newItems = new List<GlobalMessage>();
                // The keys already present also catch repeated messages within the fetched page,
                // because HashSet.Add returns false for the second copy.
                var known = new HashSet<string>(globalMessages.Select(GlobalMessageDedupKey));
                // The walk goes backwards and then inserts each item at index 0, which keeps the
                // page's own order at the top. For example, a page [A,B,C] gives newItems [C,B,A],
                // and the inserts produce A,B,C ahead of the older list.
                for (int i = fetched.Count - 1; i >= 0; i--)
                {
                    GlobalMessage m = fetched[i];
                    string key = GlobalMessageDedupKey(m);
                    if (known.Add(key)) newItems.Add(m);
                }
                if (newItems.Count > 0)
                {
                    for (int j = 0; j < newItems.Count; j++)
                        globalMessages.Insert(0, newItems[j]);
                }
            }
            else
            {
                // A fresh load replaces the list object completely with the fetched page plus the
                // socket messages appended to it.
                globalMessages = fetched;
            }

            // A page shorter than the limit means there is no more history. For example, with a
            // limit of 50, a page of 30 sets the flag and later older-page loads exit early. On a
            // fresh load, the appended socket messages count toward this total.
            globalChatAllLoaded = fetched.Count < globalChatLimit;
            DisplayGlobalMessages();

            if (loadOlder && scroll != null)
            {
                // The code waits one frame and forces a canvas update so the content height
                // includes the new rows before the scroll position is adjusted.
                yield return null;
                Canvas.ForceUpdateCanvases();
                int added = globalMessages.Count - prevCount;
                if (added > 0 && globalMessages.Count > 0)
                {
                    // The scroll position moves toward the top by 0.3 times the share of new rows.
                    // For example, 20 rows added to make 80, starting from 0.2, gives 0.2 + 0.25 ×
                    // 0.3 = 0.275, clamped to the range 0 to 1.
                    scroll.verticalNormalizedPosition = Mathf.Clamp01(prevNorm + (float)added / globalMessages.Count * 0.3f);
                }
            }
            else if (scrollToBottom)
            {
                StartCoroutine(ChatScrollToBottom());
            }
        }
        /// <summary>Подтянуть новые сообщения с сервера в текущий список (дедупликация по ключу сообщения). Опрашиваем offset=0.</summary>
        private IEnumerator RefreshGlobalChatNewMessagesCoroutine()
        {
            if (globalChatFetchLoading) yield break;
            globalChatFetchLoading = true;

            // This is read before the merge so the auto-scroll decision reflects where the reader
            // was before new rows changed the height.
            bool wasNearBottom = IsChatScrollNearBottom();

            // Глобальный чат: опрашиваем только offset=0 (свежие сообщения), без пагинации истории здесь
            string url = string.Format("https://tallafen.ru/TS/get_global_messages.php?offset=0&limit={0}", globalChatLimit);
            using UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            globalChatFetchLoading = false;
            if (www.result != UnityWebRequest.Result.Success) yield break;

            GlobalMessageList response = JsonUtility.FromJson<GlobalMessageList>(www.downloadHandler.text);
            if (response?.messages == null) yield break;

            int currentCount = globalMessages.Count;
            // New messages are appended at the end in server order, and only when their user, time
            // and text key is not already present.
            var known = new HashSet<string>(globalMessages.Select(GlobalMessageDedupKey));
            foreach (var msg in response.messages)
            {
                string key = GlobalMessageDedupKey(msg);
                if (known.Add(key))
                    globalMessages.Add(msg);
            }

            // If nothing new arrived, there is no redraw, which avoids rebuilding every row on
            // each poll.
            if (globalMessages.Count == currentCount) yield break;
            DisplayGlobalMessages();

            if (wasNearBottom) StartCoroutine(ChatScrollToBottom());
        }

        private void DisplayGlobalMessages()
        {
            if (chatMessageContainer == null || chatMessagePrefab == null) return;

            ClearMessageContainer();
            // The pool stack is emptied here, and the rows below are created with Instantiate
            // rather than taken from the pool.
            globalChatPool.Clear();

            int localUserId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;

            foreach (var msg in globalMessages)
            {
                GameObject messageObj = Instantiate(chatMessagePrefab, chatMessageContainer);
                MessageItem item = messageObj.GetComponent<MessageItem>();
                if (item == null) continue;

                string avatarUrl = msg.profile_image;
                int avatarVersion = 0;
                // The local user's own rows use the stored profile URL when the message has none,
                // plus the stored avatar version, so a changed own avatar gets a new cache entry.
                if (msg.user_id == localUserId)
                {
                    if (string.IsNullOrEmpty(avatarUrl))
                        avatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");
                    avatarVersion = SessionManager.GetStoredInt("AvatarVersion", 0);
                }
                Sprite sprite = null;
                bool fromSharedCache = false;
                // The per-user versioned cache is tried only for a positive user id. After that
                // comes the URL-only cache with the avatar prefix, and only after both miss does a
                // download start.
                if (msg.user_id > 0 && !string.IsNullOrEmpty(avatarUrl))
                {
                    fromSharedCache = UnifiedImageCache.TryGetAvatarSprite(msg.user_id, avatarVersion, avatarUrl, out sprite);
                }
                if (!fromSharedCache && !string.IsNullOrEmpty(avatarUrl))
                {
                    fromSharedCache = UnifiedImageCache.TryGetSprite(avatarUrl, out sprite, "avatar_");
                }
                if (!fromSharedCache && !string.IsNullOrEmpty(avatarUrl))
                {
                    StartCoroutine(LoadAndCacheGlobalAvatar(avatarUrl, msg.user_id, (Sprite s) =>
                    {
                        if (item != null && item.avatarImage != null)
                            item.avatarImage.texture = s != null ? s.texture : null;
                    }, avatarVersion));
                }
                // The row is filled with the cached sprite, or with null when a download is
                // pending. In the pending case, the callback sets the texture when the load
                // completes.
                item.SetMessageData(sprite, msg.nickname, FormatChatDate(msg.created_at), msg.content, msg.user_id);
                if (item.clanText != null)
                {
                    // The clan label is shown only for senders with a clan tag and hidden
                    // otherwise, because rows are new each redraw and need an explicit state.
                    bool hasClan = !string.IsNullOrEmpty(msg.clan_tag);
                    item.clanText.gameObject.SetActive(hasClan);
                    if (hasClan) item.clanText.text = msg.clan_tag;
                }
                if (msg.user_id == localUserId)
                    item.SetNicknameColor(Color.green);
            }
        }

        /// <summary>
        /// Lightweight loader for Global Chat avatars. Uses <see cref="UnifiedImageCache"/>
        /// with the per-user versioned key, or the URL-only cache when there is no user id.
        /// </summary>
        private IEnumerator LoadAndCacheGlobalAvatar(string url, int userId, System.Action<Sprite> callback, int avatarVersion = 0)
        {
            if (string.IsNullOrEmpty(url))
            {
                // An empty URL gets the default avatar at once, so the callback always receives a
                // sprite.
                callback?.Invoke(UnifiedImageCache.GetDefaultAvatarSprite());
                yield break;
            }
            Texture2D tex = null;
            // A positive user id downloads through the per-user versioned key. Otherwise the image
            // is keyed by its URL with the avatar prefix, as the summary says.
            if (userId > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVersion, url,
                    t => { tex = t; });
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_",
                    t => { tex = t; });
            }
            if (tex != null)
            {
                // The sprite covers the whole texture with its pivot at the centre.
                Sprite s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f));
                callback?.Invoke(s);
            }
            else
            {
                // A failed or empty download gives the default avatar, never null.
                callback?.Invoke(UnifiedImageCache.GetDefaultAvatarSprite());
            }
        }

        private IEnumerator GlobalChatAutoRefresh()
        {
            while (true)
            {
                // При активном WS — обновлять только когда открыта глобал (иначе обновится при открытии вкладки)
                float interval = testServer != null && testServer.IsReadyToSend ? 20f : 5f;
                yield return new WaitForSeconds(interval);
                if (messagesPanel == null || !messagesPanel.activeInHierarchy) continue;
                // This loop is gated the same way as the clan loop: it fetches only while the
                // panel is open on the global tab and the socket is not ready.
                if (currentChatTabIndex != 2) continue; // глобал активен только при открытой вкладке «Глобал»
                if (testServer != null && testServer.IsReadyToSend) continue; // при активном WS не рефетчим по HTTP
                yield return RefreshGlobalChatNewMessagesCoroutine();
            }
        }

        private IEnumerator GlobalChatCheckCanSendRoutine()
        {
            while (true)
            {
                // Send permission is checked every 2 seconds, but only while the messages panel is
                // open on the global tab and a user id is known.
                yield return new WaitForSeconds(2f);

                if (messagesPanel == null || !messagesPanel.activeInHierarchy)
                    continue;

                if (currentChatTabIndex != 2) continue; // не проверять и не показывать «Вы заблокированы» при открытии чатов
                if (ProfileManager.instance == null || ProfileManager.instance.userId <= 0) continue;
                string url = "https://tallafen.ru/TS/can_send_global_message.php?user_id=" + ProfileManager.instance.userId;
                using var www = UnityWebRequest.Get(url);
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    // The response is checked for an exact substring with no spaces around the
                    // colon, so a body formatted differently reads as not allowed.
                    bool canSend = www.downloadHandler.text.Contains("\"canSend\":true");
                    // The tab is checked again after the request, because the user may have
                    // switched tabs while it was in flight. The button and label are changed only
                    // for the visible global tab.
                    bool globalTabVisible = (currentChatTabIndex == 2);

                    if (chatSendButton != null && globalTabVisible)
                        chatSendButton.interactable = canSend;

                    if (globalChatCanSendText != null)
                    {
                        globalChatCanSendText.text = GameLocalization.Translate(canSend ? "Вы можете отправлять сообщения" : "Вы заблокированы в глобальном чате");
                        globalChatCanSendText.color = canSend ? Color.green : Color.red;
                        // A failed request leaves the button and label as they were.
                        globalChatCanSendText.gameObject.SetActive(globalTabVisible);
                    }
                }
            }
        }


        private void SendGlobalChatMessage()
        {
            if (chatInputField == null || string.IsNullOrEmpty(chatInputField.text))
                return;

            string messageText = chatInputField.text;

            // If the socket is not ready, the method returns before the input is cleared, so the
            // text stays in the field.
            if (testServer == null || !testServer.IsReadyToSend) return;

            JObject data = new JObject
            {
                ["type"] = "chat_global_send",
                ["content"] = messageText
            };
            testServer.SendServerMessage(data, success => { });

            // Глобалку не добавляем локально: отображаем только то, что пришло с сервера (чтобы у всех был одинаковый вид)
            chatInputField.text = "";
        }

        // ================== WebSocket callbacks ==================

        private void OnWsPrivateChatMessage(JObject data)
        {
            // A missing field is treated as user id 0, which fails both checks against the local
            // id below, so the message is ignored.
            int fromUserId = data["fromUserId"] != null ? (int)data["fromUserId"] : 0;
            int toUserId = data["toUserId"] != null ? (int)data["toUserId"] : 0;

            int myId = ResolvePrivateChatUserId();
            if (myId <= 0) return;
            // Messages the local user neither sent nor received are dropped.
            if (fromUserId != myId && toUserId != myId) return;

            // The peer is the other side of the conversation: the recipient for the user's own
            // messages and the sender for all others.
            int peerId = (fromUserId == myId) ? toUserId : fromUserId;
            string content = data["content"]?.ToString() ?? "";
            string nickname = data["nickname"]?.ToString() ?? $"Player_{peerId}";
            string avatarUrl = data["profile_image"]?.ToString();
            if (string.IsNullOrEmpty(avatarUrl)) avatarUrl = data["avatarUrl"]?.ToString() ?? "";

            // A contact card is created only for incoming messages, and the unread count rises
            // only when that conversation is not the open one.
            if (peerId > 0 && fromUserId != myId)
                EnsurePrivateChatCardForPeer(peerId, nickname, avatarUrl);

            bool chatTabMatches = currentChatTabIndex == 0 && privateChatUserId == peerId;

            if (!chatTabMatches && fromUserId != myId)
                ChatUnreadStore.BumpPrivateFromPeer(peerId);

            // For the user's own message, the local avatar is ensured. For a sender without a
            // cached avatar, a load starts, and only a non-null result is cached.
            if (fromUserId == myId)
                EnsureLocalChatAvatarLoaded(avatarUrl);
            else if (fromUserId > 0 && !string.IsNullOrEmpty(avatarUrl) && !privateChatAvatarCache.ContainsKey(fromUserId))
                StartCoroutine(MessageItem.LoadAvatarCached(avatarUrl, fromUserId.ToString(), (Sprite sprite) =>
                {
                    if (sprite != null) privateChatAvatarCache[fromUserId] = sprite;
                }, 0));

            if (peerId > 0)
                UpdatePlayerCardLastMessage(peerId, content);

            string createdAt = data["createdAt"]?.ToString();
            // With no timestamp from the server, the current UTC time in ISO round-trip format is
            // used.
            if (string.IsNullOrEmpty(createdAt)) createdAt = DateTime.UtcNow.ToString("o");
            Message msg = new Message
            {
                sender_id = fromUserId,
                receiver_id = toUserId,
                content = content,
                date = createdAt
            };

            // Messages are cached per peer, and the list is created on the first message from or
            // to that peer.
            if (!allMessagesCache.TryGetValue(peerId, out var cacheList))
            {
                cacheList = new List<Message>();
                allMessagesCache[peerId] = cacheList;
            }
            // An own message whose text equals the last cached own message returns early. Its card
            // preview was already updated, but nothing is added or redrawn.
            if (fromUserId == myId && cacheList.Count > 0)
            {
                var last = cacheList[^1];
                if (last.sender_id == myId && last.content == content) return;
            }
            // Any other message is dropped only if an entry with the same sender, text and
            // timestamp already exists.
            if (!cacheList.Exists(m => m.sender_id == msg.sender_id && m.content == msg.content && m.date == msg.date))
                cacheList.Add(msg);

            if (chatTabMatches)
            {
                // The open chat shares the cache list object itself, so later additions to the
                // cache show up in privateMessages as well.
                privateMessages = cacheList;
                privateChatScrollToBottom = true;
                DisplayPrivateMessages();
                SyncPrivateChatHighlightState();
                MarkPrivateChatRead(peerId);
            }
            else if (fromUserId != myId)
            {
                Sprite av = null;
                Texture2D tex = null;
                // The notification gets the peer's cached avatar when there is one, and no image
                // otherwise.
                if (privateChatAvatarCache.TryGetValue(peerId, out var cached) && cached != null)
                {
                    av = cached;
                    tex = cached.texture;
                }
                ShowNotificationForNewPrivateMessage(peerId, nickname, content, av, tex);
            }
        }

        private void OnWsClanChatMessage(JObject data)
        {
            string clanId = data["clanId"]?.ToString() ?? "";
            // Messages for any clan other than the current one are dropped, including all of them
            // while no clan id is set.
            if (string.IsNullOrEmpty(clanId) || clanId != currentClanId) return;

            // Both the underscore and camel-case field names are accepted. An id that cannot be
            // parsed becomes 0 for the local-user check.
            string userId = data["user_id"]?.ToString() ?? data["userId"]?.ToString() ?? "0";
            int.TryParse(userId, out int userIdInt);
            string avatarUrl = data["profile_image"]?.ToString() ?? data["avatarUrl"]?.ToString() ?? "";
            int localUserId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
            if (userIdInt == localUserId && string.IsNullOrEmpty(avatarUrl))
                avatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");

            ClanMessage msg = new ClanMessage
            {
                user_id = userId,
                nickname = data["nickname"]?.ToString() ?? "Player",
                content = data["content"]?.ToString() ?? "",
                created_at = data["createdAt"]?.ToString() ?? DateTime.UtcNow.ToString("o"),
                profile_image = avatarUrl
            };

            // Only a message that TryAddClanMessage accepts leads to a redraw or a notification,
            // so a rejected message never notifies twice.
            if (!TryAddClanMessage(msg)) return;

            // Открыта вкладка клана — показываем сразу; иначе локальное уведомление.
            if (currentChatTabIndex == 1)
            {
                DisplayClanMessages();
                MarkClanChatRead();
            }
            else
            {
                // Outside the clan tab, a local notification shows the clan's display name, or a
                // fixed fallback when there is no panel controller. After that, unread counts are
                // fetched from the server.
                TallaFen.TS.Notifications.LocalGamePushManager.ShowClanChatMessage(
                    clanPanelController != null ? clanPanelController.GetClanDisplayName() : "Клан",
                    msg.nickname,
                    msg.content);
                StartCoroutine(ChatUnreadStore.FetchFromServerCoroutine());
            }
        }

        private void OnWsGlobalChatMessage(JObject data)
        {
            // The underscore id field wins over the camel-case one. With neither present, the id
            // is 0.
            int userId = data["user_id"] != null ? (int)data["user_id"] : (data["userId"] != null ? (int)data["userId"] : 0);
            string avatarUrl = data["profile_image"]?.ToString() ?? data["avatarUrl"]?.ToString() ?? "";
            int localUserId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
            if (userId == localUserId && string.IsNullOrEmpty(avatarUrl))
                avatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");

            GlobalMessage msg = new GlobalMessage
            {
                user_id = userId,
                nickname = data["nickname"]?.ToString() ?? "Player",
                content = data["content"]?.ToString() ?? "",
                created_at = data["createdAt"]?.ToString() ?? DateTime.UtcNow.ToString("o"),
                profile_image = avatarUrl,
                clan_tag = data["clan_tag"]?.ToString() ?? ""
            };

            // Дедуп по содержимому (user_id, дата, текст)
            string msgKey = GlobalMessageDedupKey(msg);
            // The scan goes from the newest message back. A match means the message was already
            // known, possibly from an HTTP page. Its only effect is to fill in a missing avatar
            // URL.
            for (int i = globalMessages.Count - 1; i >= 0; i--)
            {
                if (GlobalMessageDedupKey(globalMessages[i]) != msgKey) continue;
                if (string.IsNullOrEmpty(globalMessages[i].profile_image) && !string.IsNullOrEmpty(msg.profile_image))
                {
                    globalMessages[i].profile_image = msg.profile_image;
                    if (currentChatTabIndex == 2) DisplayGlobalMessages();
                }
                return;
            }

            // A new message is appended at the end. With the global tab open, the list is redrawn
            // and marked read. Otherwise unread counts are refreshed from the server.
            globalMessages.Add(msg);
            if (currentChatTabIndex == 2)
            {
                DisplayGlobalMessages();
                MarkGlobalChatRead();
            }
            else
            {
                StartCoroutine(ChatUnreadStore.FetchFromServerCoroutine());
            }
        }

        // Метод для открытия панели награды
        public void OpenRewardsPanel()
        {
            // If there is no panel assigned, nothing happens and nothing is logged.
            if (rewardsPanel != null)
            {
                rewardsPanel.SetActive(true);
                Debug.Log("[Rewards] 🎁 Панель награды открыта!");
            }
        }

        // Метод для закрытия панели награды
        private void CloseRewardsPanel()
        {
            // The null guard matches the one in OpenRewardsPanel, so closing without a panel
            // assigned does nothing.
            if (rewardsPanel != null)
            {
                rewardsPanel.SetActive(false);
                Debug.Log("[Rewards] 🎁 Панель награды закрыта!");
            }
        }
    }
}
