/*
 * Runs the friend-requests and blocked tabs of the friends window inside Menu, along with helpers
 * for tab-bar styling, panel slide-in, the settings warning dialog and clan profiles. Tab clicks
 * set currentFriendsTabIndex and currentRequestsTabIndex, restyle the tab bars and start
 * coroutines. Those coroutines fetch incoming or outgoing requests with authenticated HTTP, parse
 * them with JsonUtility and rebuild the rows under requestsListContent. Row callbacks lead back to
 * HandleRequestAction or CancelOutgoingRequest, which send through testServer when it is ready and
 * otherwise over HTTP. The incoming total is stored in _localIncomingRequestsCount and written to
 * two counter labels by UpdateNewRequestsCounter.
 */
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Image = UnityEngine.UI.Image;
using Text = UnityEngine.UI.Text;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Opens the Requests tab (friends tab index 2) and always lands on its New sub-tab,
        /// reloading incoming requests on every click.
        /// </summary>
        private void OnRequestsFriendsTabClicked()
        {
            // requestsTabController is the panel being shown, so without it there is nothing to
            // animate or activate; the method logs and returns before any state changes.
            if (requestsTabController == null)
            {
                Debug.LogError("[Menu] Friend requests panel is not assigned in FriendsPanelBindings.", this);
                return;
            }

            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();

            // Restyles the four-tab friends bar so Requests is highlighted;
            // SetFriendsTabBarAlphaAndText holds the alpha and color values.
            SetFriendsTabBarAlphaAndText(requestsTabImage_Friends, requestsTabText_Friends);

            // Tab indices run 0 friends, 1 find, 2 requests, 3 blocked, so only a move from index
            // 3 slides right: 3 > 2 gives true, 0 > 2 gives false.
            bool slideRight = currentFriendsTabIndex > 2;
            // GetCurrentFriendsTabPanel reads currentFriendsTabIndex, so this call must come
            // before the index is set to 2 below, or the outgoing panel would resolve to the
            // requests panel itself.
            AnimateFriendsTabTransition(GetCurrentFriendsTabPanel(), requestsTabController, slideRight);

            currentFriendsTabIndex = 2;

            // Each friends panel's active state is set directly, leaving only the requests panel
            // active.
            if (friendsTabController != null) friendsTabController.SetActive(false);
            if (findFriendsTabController != null) findFriendsTabController.SetActive(false);
            if (blockedTabController != null) blockedTabController.SetActive(false);
            if (requestsTabController != null) requestsTabController.SetActive(true);

            // Entering the tab resets the sub-tab to New (0); HandleRequestAction reads this index
            // to choose between accepting and cancelling.
            currentRequestsTabIndex = 0;
            SetRequestsTabBarAlphaAndText(newRequestsTabImage, newRequestsTabText);

            // The load runs as a coroutine, so new rows appear some frames later, and the old rows
            // remain until the load clears them.
            StartCoroutine(LoadAndDisplayNewRequests());

            Debug.Log("[Menu] 📋 Requests Tab activated (index 2)");
        }

        /// <summary>
        /// Opens the Blocked tab (index 3); unlike the Requests tab, it starts no loading here.
        /// </summary>
        private void OnBlockedFriendsTabClicked()
        {
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();

            SetFriendsTabBarAlphaAndText(blockedTabImage, blockedTabText);

            // Blocked has the highest index, so every move to it comes from a lower index and uses
            // slideRight false.
            const bool slideRight = false;
            // As in the Requests handler, the outgoing panel is looked up before
            // currentFriendsTabIndex changes.
            AnimateFriendsTabTransition(GetCurrentFriendsTabPanel(), blockedTabController, slideRight);

            currentFriendsTabIndex = 3;

            if (friendsTabController != null) friendsTabController.SetActive(false);
            if (findFriendsTabController != null) findFriendsTabController.SetActive(false);
            if (requestsTabController != null) requestsTabController.SetActive(false);
            if (blockedTabController != null) blockedTabController.SetActive(true);

            Debug.Log("[Menu] 🚫 Blocked Tab activated (index 3)");
        }

        /// <summary>
        /// Switches to the New sub-tab (index 0) and fetches incoming requests again; the click
        /// sound plays only when PlayerStatusManager.Instance exists.
        /// </summary>
        private void OnNewRequestsTabClicked()
        {
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();
            
            SetRequestsTabBarAlphaAndText(newRequestsTabImage, newRequestsTabText);
            currentRequestsTabIndex = 0;

            StartCoroutine(LoadAndDisplayNewRequests());

            Debug.Log("[Menu] 💌 New Requests Tab clicked");
        }

        /// <summary>
        /// Switches to the Outgoing sub-tab (index 1) and loads the requests this user has sent.
        /// </summary>
        private void OnOutgoingRequestsTabClicked()
        {
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();
            
            SetRequestsTabBarAlphaAndText(outgoingRequestsTabImage, outgoingRequestsTabText);
            currentRequestsTabIndex = 1;

            StartCoroutine(LoadAndDisplayOutgoingRequests());

            Debug.Log("[Menu] 📤 Outgoing Requests Tab clicked");
        }

        /// <summary>
        /// The Ignored sub-tab (index 2) fetches nothing and only empties the list;
        /// HandleRequestAction takes no action while this index is set.
        /// </summary>
        private void OnIgnoredRequestsTabClicked()
        {
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.PlayUIClickSound();
            
            SetRequestsTabBarAlphaAndText(ignoredRequestsTabImage, ignoredRequestsTabText);
            currentRequestsTabIndex = 2;

            ClearRequestsList();

            Debug.Log("[Menu] 🚫 Ignored Requests Tab clicked");
        }

        /// <summary>
        /// Dims all three request sub-tabs first and then highlights the one passed in, so passing
        /// null leaves all three dimmed.
        /// </summary>
        private void SetRequestsTabBarAlphaAndText(Image activeImage, Text activeText)
        {
            // Each label's current text is passed back through GameLocalization.SetLocalizedText
            // before recoloring; a missing label passes null.
            GameLocalization.SetLocalizedText(newRequestsTabText, newRequestsTabText != null ? newRequestsTabText.text : null);
            GameLocalization.SetLocalizedText(outgoingRequestsTabText, outgoingRequestsTabText != null ? outgoingRequestsTabText.text : null);
            GameLocalization.SetLocalizedText(ignoredRequestsTabText, ignoredRequestsTabText != null ? ignoredRequestsTabText.text : null);

            // Inactive tabs get alpha 120/255 ≈ 0.47 and light gray text of about 173/255 per
            // channel; the active tab gets the lower alpha 60/255 ≈ 0.24 and white text.
            float inactiveAlpha = 120f / 255f;
            Color inactiveColor = new Color(0.678f, 0.678f, 0.678f);

            if (newRequestsTabImage != null) SetImageAlpha(newRequestsTabImage, inactiveAlpha);
            if (outgoingRequestsTabImage != null) SetImageAlpha(outgoingRequestsTabImage, inactiveAlpha);
            if (ignoredRequestsTabImage != null) SetImageAlpha(ignoredRequestsTabImage, inactiveAlpha);

            if (newRequestsTabText != null) newRequestsTabText.color = inactiveColor;
            if (outgoingRequestsTabText != null) outgoingRequestsTabText.color = inactiveColor;
            if (ignoredRequestsTabText != null) ignoredRequestsTabText.color = inactiveColor;

            float activeAlpha = 60f / 255f;
            if (activeImage != null) SetImageAlpha(activeImage, activeAlpha);
            if (activeText != null) activeText.color = Color.white;
        }

        #region Friend Requests
        
        /// <summary>
        /// Fetches incoming friend requests for the current user, rebuilds the list from them, and
        /// updates both the counter labels and _localIncomingRequestsCount.
        /// </summary>
        private IEnumerator LoadAndDisplayNewRequests()
        {
            // The session's user id takes priority; ProfileManager's id is used only when the
            // session resolves to zero or less.
            int currentUserId = SessionManager.ResolveUserId();
            if (currentUserId <= 0 && ProfileManager.instance != null)
            {
                currentUserId = ProfileManager.instance.userId;
            }
            
            // 🔥 Проверяем что userId установлен
            if (currentUserId == 0)
            {
                // Only an id of exactly zero stops here, with no request sent and the current list
                // left as it is.
                Debug.LogError("[Menu] Current user ID not set!");
                yield break;
            }
            
            Debug.Log($"[Menu] 📥 Loading new friend requests for user: {currentUserId}");
            
            // direction=incoming selects requests sent to this user;
            // LoadNewRequestsCounterImmediate calls the same endpoint to fill only the counter.
            string url = "https://api.game.example:8888/api/friends/requests?direction=incoming";
            
            // SessionManager builds the request with the user id for authentication, and the
            // coroutine waits at the next line until the request completes.
            UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(url, "GET", currentUserId);
            yield return www.SendWebRequest();
            
            // Any non-success result (connection, protocol or data-processing error) clears the
            // list but leaves the counter labels and _localIncomingRequestsCount unchanged.
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[Menu] ❌ Network error loading new requests: {www.error}");
                Debug.LogError($"[Menu] Response code: {www.responseCode}");
                Debug.LogError($"[Menu] Response text: {www.downloadHandler.text}");
                ClearRequestsList();
            }
            else
            {
                // Parsing and row building share one try block, so an exception thrown while
                // building rows also reaches the catch and clears the list.
                try
                {
                    string json = www.downloadHandler.text;
                    Debug.Log($"[Menu] 📨 Raw response: {json}");
                    
                    // JsonUtility fills only the fields declared on FriendRequestResponse; text it
                    // cannot parse throws, and the catch below handles it.
                    FriendRequestResponse response = JsonUtility.FromJson<FriendRequestResponse>(json);
                    
                    if (response != null)
                    {
                        // The server's count is used when it is positive, and the list size
                        // otherwise: count 7 with 3 rows gives 7, count 0 with 3 rows gives 3, and
                        // neither present gives 0.
                        int counterValue = response.count > 0 ? response.count : (response.requests != null ? response.requests.Count : 0);
                        
                        Debug.Log($"[Menu] ✅ Parsed response: {counterValue} requests");

                        // 🔥 ВАЖНО: ВСЕГДА обновляем локальный счетчик входящих запросов
                        _localIncomingRequestsCount = counterValue;
                        
                        // Only a non-empty list pushes counterValue to the counter; the else
                        // branch forces zero.
                        if (response.requests != null && response.requests.Count > 0)
                        {
                            Debug.Log($"[Menu] 📋 Displaying {response.requests.Count} new requests");

                            // false marks the rows as incoming, so they get the add-friend button
                            // text and no cancel callback.
                            DisplayRequestsList(response.requests, false);
                            UpdateNewRequestsCounter(counterValue);
                        }
                        else
                        {
                            Debug.Log($"[Menu] ⚠️ No requests found");
                            // An empty or missing list overrides counterValue: count 4 with no
                            // rows still ends with _localIncomingRequestsCount at 0 and a blank
                            // counter.
                            _localIncomingRequestsCount = 0;
                            ClearRequestsList();
                            UpdateNewRequestsCounter(0);
                        }
                    }
                    else
                    {
                        // A null parse result empties the list but leaves the counter and
                        // _localIncomingRequestsCount as they were.
                        Debug.LogError("[Menu] ❌ Response is null after parsing");
                        ClearRequestsList();
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Menu] ❌ Error parsing requests: {e.Message}\n{e.StackTrace}");
                    ClearRequestsList();
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the incoming loader with direction=outgoing, but it touches
        /// neither _localIncomingRequestsCount nor the counter labels.
        /// </summary>
        private IEnumerator LoadAndDisplayOutgoingRequests()
        {
            // Resolves the user id the same way as for incoming requests: session first,
            // ProfileManager as the fallback.
            int currentUserId = SessionManager.ResolveUserId();
            if (currentUserId <= 0 && ProfileManager.instance != null)
            {
                currentUserId = ProfileManager.instance.userId;
            }
            
            // 🔥 Проверяем что userId установлен
            if (currentUserId == 0)
            {
                Debug.LogError("[Menu] Current user ID not set!");
                yield break;
            }
            
            Debug.Log($"[Menu] 📤 Loading outgoing friend requests for user: {currentUserId}");
            
            string url = "https://api.game.example:8888/api/friends/requests?direction=outgoing";
            
            UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(url, "GET", currentUserId);
            yield return www.SendWebRequest();
            
            // A failed request only logs and clears the list.
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[Menu] ❌ Network error loading outgoing requests: {www.error}");
                Debug.LogError($"[Menu] Response code: {www.responseCode}");
                Debug.LogError($"[Menu] Response text: {www.downloadHandler.text}");
                ClearRequestsList();
            }
            else
            {
                try
                {
                    string json = www.downloadHandler.text;
                    Debug.Log($"[Menu] 📨 Raw response: {json}");
                    
                    FriendRequestResponse response = JsonUtility.FromJson<FriendRequestResponse>(json);
                    
                    if (response != null)
                    {
                        // Here counterValue is used only in the log line below.
                        int counterValue = response.count > 0 ? response.count : (response.requests != null ? response.requests.Count : 0);
                        
                        Debug.Log($"[Menu] ✅ Parsed response: {counterValue} requests");
                        
                        if (response.requests != null && response.requests.Count > 0)
                        {
                            Debug.Log($"[Menu] 📋 Displaying {response.requests.Count} outgoing requests");

                            // true makes each row show the cancel text and attaches
                            // CancelOutgoingRequest as its third callback.
                            DisplayRequestsList(response.requests, true);

                            // 🔥 ВАЖНО: Исходящие заявки НЕ обновляют счетчик на кнопке Friends!
                            // Счетчик показывает только входящие заявки, на которые нужно отреагировать
                        }
                        else
                        {
                            Debug.Log($"[Menu] ⚠️ No outgoing requests found");
                            ClearRequestsList();
                        }
                    }
                    else
                    {
                        Debug.LogError("[Menu] ❌ Response is null after parsing");
                        ClearRequestsList();
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Menu] ❌ Error parsing outgoing requests: {e.Message}\n{e.StackTrace}");
                    ClearRequestsList();
                }
            }
        }
        
        /// <summary>
        /// Rebuilds requestsListContent with one row per request, in the order received; isOutgoing
        /// changes the button text and the third callback.
        /// </summary>
        private void DisplayRequestsList(List<FriendRequest> requests, bool isOutgoing = false)
        {
            // requests must not be null, because its Count is read before any check.
            Debug.Log($"[Menu] 🎨 DisplayRequestsList called with {requests.Count} requests (isOutgoing: {isOutgoing})");
            
            // Old rows are cleared before the inspector checks, so a missing prefab still leaves
            // an empty list instead of stale rows; Destroy takes effect only at the end of the
            // frame.
            ClearRequestsList();
            
            if (requestsListContent == null)
            {
                Debug.LogError("[Menu] ❌ requestsListContent is NULL! Assign it in the inspector!");
                return;
            }
            
            if (findFriendRowViewPrefab == null)
            {
                Debug.LogError("[Menu] ❌ findFriendRowViewPrefab is NULL! Assign it in the inspector!");
                return;
            }
            
            // A row whose prefab lacks FindFriendRowView is still instantiated but is left
            // unconfigured and gets no callbacks.
            foreach (var request in requests)
            {
                // Instantiate prefab
                GameObject rowObj = Instantiate(findFriendRowViewPrefab, requestsListContent);
                
                FindFriendRowView rowView = rowObj.GetComponent<FindFriendRowView>();
                if (rowView != null)
                {
                    // 🔥 Получаем статус пользователя
                    string russianStatus = "Оффлайн";
                    // Without PlayerStatusManager every row shows the default offline label in
                    // gray; otherwise the status for request.id is looked up and turned into a
                    // label and a frame color.
                    Color statusColor = Color.gray;
                    
                    if (PlayerStatusManager.Instance != null)
                    {
                        string status = PlayerStatusManager.Instance.GetPlayerStatus(request.id);
                        russianStatus = PlayerStatusManager.Instance.GetRussianStatus(status);
                        statusColor = PlayerStatusManager.Instance.GetStatusColor(status);
                    }
                    
                    // Для исходящих заявок показываем кнопку "Отменить" вместо "Добавить в друзья"
                    string primaryButtonText = isOutgoing ? "Отменить" : "Добавить в друзья";
                    
                    // Setup row data
                    rowView.SetupFriendData(request.id, request.nickname, null, russianStatus, null, false, primaryButtonText,
                        request.is_media == 1, request.media_channel_url ?? "");
                    
                    // Устанавливаем цвет статуса в рамку аватарки
                    rowView.SetAvatarStatusColor(statusColor);
                    
                    // 🔥 ОПТИМИЗАЦИЯ: Проверяем кэши синхронно ПЕРЕД запуском корутин
                    if (!string.IsNullOrEmpty(request.profile_image))
                    {
                        // Проверяем avatar cache synchronously
                        if (UnifiedImageCache.TryGetAvatar(request.id, request.avatar_version, request.profile_image, out Texture2D cachedAvatar)
                            && rowView.avatarImage != null)
                        {
                            // On a cache hit, keyed by user id, avatar_version and image path, the
                            // texture is assigned in the same frame and no coroutine starts.
                            rowView.avatarImage.texture = cachedAvatar;
                        }
                        else
                        {
                            // Reached on a cache miss and also when the row has no avatarImage;
                            // rows with an empty profile_image take neither path.
                            StartCoroutine(LoadAvatarForFriendRow(request.profile_image, rowView, request.id, request.avatar_version));
                        }
                    }
                    
                    // The mini-profile background loads for every row, whether or not it has a
                    // profile_image.
                    StartCoroutine(LoadMiniProfileBackgroundForFriendRow(request.id, rowView));
                    
                    // Для исходящих заявок используем специальный callback отмены
                    if (isOutgoing)
                    {
                        // The lambdas capture this iteration's request and rowView, so each row
                        // keeps its own nickname and row. The second callback goes through
                        // HandleRequestAction, whose branch depends on the sub-tab open when it is
                        // clicked.
                        rowView.SetCallbacks(
                            (int id) => ShowFriendProfile(id, request.nickname),
                            (int id) => HandleRequestAction(id),
                            (int id) => CancelOutgoingRequest(id, rowView)
                        );
                    }
                    else
                    {
                        // Incoming rows pass null for the third callback, so they have no cancel
                        // handler.
                        rowView.SetCallbacks(
                            (int id) => ShowFriendProfile(id, request.nickname),
                            (int id) => HandleRequestAction(id),
                            null
                        );
                    }
                    
                    Debug.Log($"[Menu] ✅ Request row displayed: {request.nickname}");
                }
            }
        }
        
        /// <summary>
        /// Destroys every child row of requestsListContent; because Unity defers Destroy to the end
        /// of the frame, iterating the transform is not disturbed and the children still count
        /// until then.
        /// </summary>
        private void ClearRequestsList()
        {
            if (requestsListContent != null)
            {
                foreach (Transform child in requestsListContent)
                {
                    Destroy(child.gameObject);
                }
            }
        }
        
        /// <summary>
        /// Writes the same text to both counter labels: 0 gives an empty string, 1 to 999 give the
        /// number, and anything above 999 gives "999+". For example 998 gives "998", 999 gives
        /// "999" and 1000 gives "999+".
        /// </summary>
        private void UpdateNewRequestsCounter(int count)
        {
            // 🔥 ПРАВИЛЬНАЯ ЛОГИКА ОТОБРАЖЕНИЯ:
            // 0-999 = показываем число
            // 999+ = показываем "999+"
            string displayText = "";
            
            if (count == 0)
            {
                displayText = ""; // Скрываем счетчик если 0
            }
            else if (count >= 999)
            {
                // The count >= 999 branch still prints 999 itself; only counts above it become
                // "999+".
                displayText = count > 999 ? "999+" : count.ToString();
            }
            else
            {
                displayText = count.ToString();
            }
            
            // Обновляем второй счетчик (на кнопке "Заявки в друзья")
            if (newRequestsCountText != null)
            {
                newRequestsCountText.text = displayText;
            }
            
            // Обновляем первый счетчик (на кнопке Friends)
            if (newRequestsCountText2 != null)
            {
                newRequestsCountText2.text = displayText;
            }
        }
        
        /// <summary>
        /// Fills only the counter labels from the incoming endpoint, without building rows or
        /// setting _localIncomingRequestsCount.
        /// </summary>
        private IEnumerator LoadNewRequestsCounterImmediate()
        {
            // Waits half a second, then reads the id from ProfileManager only; a zero or missing
            // id skips the load with a warning and is not retried.
            yield return new WaitForSeconds(0.5f);
            
            int currentUserId = ProfileManager.instance?.userId ?? 0;
            if (currentUserId <= 0)
            {
                Debug.LogWarning("[Menu] ⚠️ ProfileManager not ready yet, skipping initial counter load");
                yield break;
            }
            
            string url = "https://api.game.example:8888/api/friends/requests?direction=incoming";
            UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(url, "GET", currentUserId);
            yield return www.SendWebRequest();
            
            // A failed request leaves the counter untouched and logs nothing.
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    FriendRequestResponse response = JsonUtility.FromJson<FriendRequestResponse>(www.downloadHandler.text);
                    
                    if (response != null)
                    {
                        // Uses the same count-or-list-size rule as the full loader; an empty
                        // response blanks the counter through UpdateNewRequestsCounter(0).
                        int counterValue = response.count > 0 ? response.count : (response.requests != null ? response.requests.Count : 0);
                        UpdateNewRequestsCounter(counterValue);
                        Debug.Log($"[Menu] 📊 Initial counter loaded: {counterValue} requests");
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Menu] ❌ Error loading initial counter: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Routes a row's primary action by the sub-tab open at click time: 0 accepts, 1 cancels an
        /// outgoing request, and any other index, such as 2 for Ignored, starts nothing.
        /// </summary>
        private void HandleRequestAction(int userId)
        {
            if (currentRequestsTabIndex == 0)
            {
                // Входящие заявки - принять
                StartCoroutine(AcceptFriendRequestCoroutine(userId));
            }
            else if (currentRequestsTabIndex == 1)
            {
                // Исходящие заявки - отменить (используется кнопка "Добавить в друзья" для отображения "Отменить")
                StartCoroutine(CancelFriendRequestCoroutine(userId));
            }
        }
        
        /// <summary>
        /// Accepts the request from friendId through testServer when it is ready to send, and
        /// otherwise through an HTTP POST.
        /// </summary>
        private IEnumerator AcceptFriendRequestCoroutine(int friendId)
        {
            int currentUserId = ProfileManager.instance?.userId ?? 0;
            if (currentUserId == 0)
            {
                Debug.LogError("[Menu] Current user ID not set!");
                yield break;
            }

            // The testServer path returns right after sending, with an empty reply callback, and
            // reloads neither the request list nor the friends list, unlike the HTTP path.
            if (testServer != null && testServer.IsReadyToSend)
            {
                testServer.SendServerMessage(BuildFriendWsMessage("friend_respond", friendId, "accepted"), (_) => { });
                yield break;
            }

            // The posted body is the JSON object {"friendId": id, "status": "accepted"}.
            JObject body = new JObject { ["friendId"] = friendId, ["status"] = "accepted" };
            UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(
                "https://api.game.example:8888/api/friends/requests/respond", "POST", currentUserId, body.ToString());
            yield return www.SendWebRequest();
            
            // On success both lists refresh: the incoming requests here and the friends list
            // below; a failed POST is not logged and changes nothing.
            if (www.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"[Menu] ✅ Friend request accepted from {friendId}");
                StartCoroutine(LoadAndDisplayNewRequests());
                
                // FindAnyObjectByType returns null when no FriendsController exists in the scene,
                // which skips the friends-list reload.
                FriendsController friendsController = FindAnyObjectByType<FriendsController>();
                if (friendsController != null)
                {
                    // The coroutine is started on friendsController, so it belongs to that
                    // component rather than to this Menu.
                    friendsController.StartCoroutine(friendsController.LoadFriendsList(true, false));
                }
            }
        }

        /// <summary>
        /// Withdraws a request this user sent, reached through HandleRequestAction on the Outgoing
        /// sub-tab; an HTTP success reloads the outgoing list.
        /// </summary>
        private IEnumerator CancelFriendRequestCoroutine(int friendId)
        {
            int currentUserId = ProfileManager.instance?.userId ?? 0;
            if (currentUserId == 0)
            {
                Debug.LogError("[Menu] Current user ID not set!");
                yield break;
            }

            // As when accepting, the testServer path returns without reloading anything.
            if (testServer != null && testServer.IsReadyToSend)
            {
                testServer.SendServerMessage(BuildFriendWsMessage("friend_cancel_request", friendId), (_) => { });
                yield break;
            }

            // The friend id is escaped into the query string of a DELETE request to the requests
            // endpoint.
            string url = $"https://api.game.example:8888/api/friends/requests?friendId={UnityWebRequest.EscapeURL(friendId.ToString())}";
            UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(url, "DELETE", currentUserId);
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"[Menu] ✅ Friend request cancelled to {friendId}");
                StartCoroutine(LoadAndDisplayOutgoingRequests());
            }
        }
        
        /// <summary>
        /// This is the third callback of outgoing rows; it logs and passes the row to the coroutine
        /// so that row can be updated.
        /// </summary>
        private void CancelOutgoingRequest(int userId, FindFriendRowView rowView)
        {
            Debug.Log($"[Menu] 🚫 Cancelling outgoing request to user {userId}");
            StartCoroutine(CancelOutgoingRequestCoroutine(userId, rowView));
        }
        
        /// <summary>
        /// Unlike CancelFriendRequestCoroutine, this variant updates the clicked row instead of
        /// reloading the list.
        /// </summary>
        private IEnumerator CancelOutgoingRequestCoroutine(int friendId, FindFriendRowView rowView)
        {
            // Получаем userId из ProfileManager
            int currentUserId = ProfileManager.instance?.userId ?? 0;
            if (currentUserId == 0)
            {
                Debug.LogError("[Menu] Current user ID not set!");
                yield break;
            }
            
            // The testServer path resets the row right after sending, and also calls
            // ClearFriendRequestPending and unlocks the primary action; the HTTP path below only
            // resets the button text, and only on success.
            if (testServer != null && testServer.IsReadyToSend)
            {
                testServer.SendServerMessage(BuildFriendWsMessage("friend_cancel_request", friendId), (_) => { });
                ClearFriendRequestPending(friendId);

                if (rowView != null)
                {
                    rowView.ResetPrimaryButtonText();
                    rowView.SetPrimaryActionLocked(false);
                }

                yield break;
            }

            string url = $"https://api.game.example:8888/api/friends/requests?friendId={UnityWebRequest.EscapeURL(friendId.ToString())}";
            UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(url, "DELETE", currentUserId);
            yield return www.SendWebRequest();
            
            if (www.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"[Menu] ✅ Outgoing request deleted for user {friendId}");
                
                // Меняем текст на кнопке обратно
                if (rowView != null)
                {
                    rowView.ResetPrimaryButtonText();
                }
            }
            else
            {
                // On failure the row keeps its current button text.
                Debug.LogError($"[Menu] ❌ Failed to cancel request: {www.error}");
            }
        }
        #endregion

        #region Animations
        
        /// <summary>
        /// Maps currentFriendsTabIndex to its panel; an index outside 0 to 3 yields null, which is
        /// then passed on as the outgoing panel.
        /// </summary>
        private GameObject GetCurrentFriendsTabPanel()
        {
            switch (currentFriendsTabIndex)
            {
                case 0: return friendsTabController;
                case 1: return findFriendsTabController;
                case 2: return requestsTabController;
                case 3: return blockedTabController;
                default: return null;
            }
        }

        /// <summary>
        /// Applies the same dim-all-then-highlight scheme as the request sub-tab bar across the
        /// four friends tabs: inactive alpha 120/255, active 60/255 with white text.
        /// </summary>
        private void SetFriendsTabBarAlphaAndText(Image activeImage, Text activeText)
        {
            GameLocalization.SetLocalizedText(friendsTabText, friendsTabText != null ? friendsTabText.text : null);
            GameLocalization.SetLocalizedText(findFriendsTabText, findFriendsTabText != null ? findFriendsTabText.text : null);
            GameLocalization.SetLocalizedText(requestsTabText_Friends, requestsTabText_Friends != null ? requestsTabText_Friends.text : null);
            GameLocalization.SetLocalizedText(blockedTabText, blockedTabText != null ? blockedTabText.text : null);

            float inactiveAlpha = 120f / 255f;
            Color inactiveTextColor = new Color(0.678f, 0.678f, 0.678f);

            if (friendsTabImage != null) SetImageAlpha(friendsTabImage, inactiveAlpha);
            if (findFriendsTabImage != null) SetImageAlpha(findFriendsTabImage, inactiveAlpha);
            if (requestsTabImage_Friends != null) SetImageAlpha(requestsTabImage_Friends, inactiveAlpha);
            if (blockedTabImage != null) SetImageAlpha(blockedTabImage, inactiveAlpha);

            if (friendsTabText != null) friendsTabText.color = inactiveTextColor;
            if (findFriendsTabText != null) findFriendsTabText.color = inactiveTextColor;
            if (requestsTabText_Friends != null) requestsTabText_Friends.color = inactiveTextColor;
            if (blockedTabText != null) blockedTabText.color = inactiveTextColor;

            float activeAlpha = 60f / 255f;
            if (activeImage != null) SetImageAlpha(activeImage, activeAlpha);
            if (activeText != null) activeText.color = Color.white;
        }

        /// <summary>
        /// Slides a panel horizontally to anchored x = 0 over 0.3 s while keeping its y; SmoothStep
        /// eases the motion at the start and the end.
        /// </summary>
        private System.Collections.IEnumerator AnimateFriendsPanelIn(RectTransform panelRect)
        {
            float elapsed = 0f;
            float duration = 0.3f;
            
            Vector2 startPos = panelRect.anchoredPosition;
            Vector2 endPos = new Vector2(0, startPos.y);
            
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // t is elapsed/duration: 0.15 s in gives 0.5, which SmoothStep keeps at 0.5, and
                // values past 1 are clamped by SmoothStep.
                float t = elapsed / duration;
                t = Mathf.SmoothStep(0f, 1f, t);
                
                panelRect.anchoredPosition = Vector2.Lerp(startPos, endPos, t);
                yield return null;
            }
            
            // Places the panel at exactly x = 0 once the loop ends.
            panelRect.anchoredPosition = endPos;
        }

        /// <summary>
        /// Localizes the incoming panel before the shared AnimatePanelTransition runs; the fourth
        /// argument is always false from here.
        /// </summary>
        private void AnimateFriendsTabTransition(GameObject fromPanel, GameObject toPanel, bool slideRight)
        {
            GameLocalization.ApplyTo(toPanel);
            AnimatePanelTransition(fromPanel, toPanel, slideRight, false);
        }

        /// <summary>
        /// Reverses GetCurrentFriendsTabPanel: returns 0 to 3 for the four panels and -1 for any
        /// other object; a null argument matches the first unassigned panel field, if there is one.
        /// </summary>
        private int GetFriendsTabPanelIndex(GameObject panel)
        {
            if (panel == friendsTabController) return 0;
            if (panel == findFriendsTabController) return 1;
            if (panel == requestsTabController) return 2;
            if (panel == blockedTabController) return 3;
            return -1;
        }
        #endregion

        #region Warning Dialog Button Handlers
        /// <summary>
        /// Applies the mobile UI settings first, then runs the transition that was waiting on the
        /// warning, clears it so it runs only once, and hides the warning.
        /// </summary>
        private void OnApplyWarningClicked()
        {
            if (mobileUIEditor != null)
            {
                mobileUIEditor.ApplySettings();
            }
            if (pendingTransitionTarget != null)
            {
                ExecuteTransition(pendingTransitionTarget);
                pendingTransitionTarget = null;
            }
            mobileUIEditor?.HideSettingsWarning();
        }

        /// <summary>
        /// Runs the pending transition without applying settings, after resetting warningShown to
        /// false.
        /// </summary>
        private void OnDiscardWarningClicked()
        {
            warningShown = false;
            if (pendingTransitionTarget != null)
            {
                ExecuteTransition(pendingTransitionTarget);
                pendingTransitionTarget = null;
            }
            mobileUIEditor?.HideSettingsWarning();
        }
        #endregion

        #region Clan Profile

        /// <summary>
        /// Показывает полноэкранный профиль клана (из поиска или рейтинга).
        /// </summary>
        public void ShowClanProfile(ClanData clan)
        {
            // EnsureClanController runs first; if clanPanelController is still null, the call is
            // skipped without error.
            EnsureClanController();
            clanPanelController?.ShowForeignClanPreview(clan);
        }

        /// <summary>
        /// Совместимость с Canvas-профилем клана. Для входа по кнопке поиска используется общий предпросмотр.
        /// </summary>
        public void ShowClanProfileLegacy(ClanData clan)
        {
            // Uses the same guard as ShowClanProfile, but opens the Canvas profile view.
            EnsureClanController();
            clanPanelController?.ShowProfileCanvas(clan);
        }

        /// <summary>
        /// Открывает профиль клана из панели (чат, рейтинг и т.д.) с возвратом назад.
        /// </summary>
        public void OpenClanProfileFromPanel(ClanData clan, GameObject returnPanel)
        {
            // Passes returnPanel on to the clan controller along with the clan, under the same
            // null guard.
            EnsureClanController();
            clanPanelController?.OpenProfileFromPanel(clan, returnPanel);
        }

        #endregion

        /// <summary>
        /// Performs the same 0.3 s SmoothStep slide to x = 0 as AnimateFriendsPanelIn, used for
        /// clan panels.
        /// </summary>
        private System.Collections.IEnumerator AnimateClanPanelIn(RectTransform panelRect)
        {
            float elapsed = 0f;
            float duration = 0.3f;

            Vector2 startPos = panelRect.anchoredPosition;
            Vector2 endPos = new Vector2(0, startPos.y);

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                t = Mathf.SmoothStep(0f, 1f, t);

                panelRect.anchoredPosition = Vector2.Lerp(startPos, endPos, t);
                yield return null;
            }

            panelRect.anchoredPosition = endPos;
        }

        /// <summary>
        /// Styles the clan tab bar: labels are localized through LocalizeClanTabLabels, all four
        /// tabs are dimmed, and then the passed tab is highlighted; the gray here is 0.68 instead
        /// of 0.678.
        /// </summary>
        private void SetTabBarAlphaAndText(Image activeImage, Text activeText)
        {
            LocalizeClanTabLabels();

            float inactiveAlpha = 120f / 255f;
            Color inactiveTextColor = new Color(0.68f, 0.68f, 0.68f);

            if (clanTabImage != null) SetImageAlpha(clanTabImage, inactiveAlpha);
            if (informationTabImage != null) SetImageAlpha(informationTabImage, inactiveAlpha);
            if (findClanTabImage != null) SetImageAlpha(findClanTabImage, inactiveAlpha);
            if (requestsTabImage != null) SetImageAlpha(requestsTabImage, inactiveAlpha);

            if (clanTabText != null) clanTabText.color = inactiveTextColor;
            if (informationTabText != null) informationTabText.color = inactiveTextColor;
            if (findClanTabText != null) findClanTabText.color = inactiveTextColor;
            if (requestsTabText != null) requestsTabText.color = inactiveTextColor;

            float activeAlpha = 60f / 255f;
            if (activeImage != null) SetImageAlpha(activeImage, activeAlpha);
            if (activeText != null) activeText.color = Color.white;
        }
    }
}
