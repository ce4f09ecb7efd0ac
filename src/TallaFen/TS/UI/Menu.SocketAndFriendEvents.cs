/*
 * Routes incoming WebSocket messages for the menu and keeps the friends UI in step with realtime
 * friend events. One handler takes game-server matchmaking messages and moves the search through
 * the queued, matched, accept and start states. The other dispatches lobby, chat, invite,
 * reconnect, market, clan, promo and payment messages to the matching handlers and controllers.
 * Both pass the payload through UnwrapWsPayload first, though some lobby cases still read the raw
 * data object. Friend additions that arrive before a FriendsController can be found wait in
 * _pendingRealtimeFriends, merged per friend id, until FlushPendingRealtimeFriends replays them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Notifications;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Handles matchmaking messages from the game server. Messages with an empty type or null
        /// data are dropped, and any type not listed falls to the default branch and is ignored.
        /// </summary>
        private void OnGameServerWebSocketMessage(string messageType, JObject data)
        {
            if (string.IsNullOrEmpty(messageType) || data == null)
                return;

            // Status, room and opponent fields are all read from this unwrapped object, not from
            // data itself.
            JObject root = UnwrapWsPayload(data);

            switch (messageType)
            {
                case "matchmaking_response":
                {
                    // A missing status gives null, which matches none of the three branches, so
                    // the message does nothing.
                    string status = root["status"]?.ToString();
                    if (status == "searching")
                    {
                        Debug.Log("[Matchmaking] ✅ Добавлены в очередь поиска (WebSocket)");
                    }
                    else if (status == "matched")
                    {
                        Debug.Log("[Matchmaking] ✅ Найдена MM-комната");
                        isSearching = false;
                        // A missing casual flag counts as casual here, so {"status":"matched"}
                        // with no casual key sets isCasualMatchmakingFlow to true; the match_found
                        // branch below defaults to false instead.
                        isCasualMatchmakingFlow = root["casual"]?.Value<bool>() ?? true;
                        // roomName wins over matchId when both are present; if both are missing,
                        // currentMatchId becomes null.
                        currentMatchId = root["roomName"]?.ToString() ?? root["matchId"]?.ToString();
                        ApplyMatchmakingSessionFromServer(root);
                        ClearMatchmakingSearchingStateForTransition();
                        // Comparing the nullable result with true makes a missing lateJoin key
                        // behave like false, so only an explicit true skips the transition panel
                        // and joins the running match at once.
                        if (root["lateJoin"]?.Value<bool>() == true)
                            OnMatchStartJoinWS(root);
                        else
                            ShowCasualMatchTransitionPanel(root);
                    }
                    else if (status == "error")
                    {
                        // On error the server message is logged and the whole search is stopped.
                        Debug.LogError($"[Matchmaking] ❌ Ошибка: {root["message"]}");
                        StopMatchmaking();
                    }
                    break;
                }

                // Casual match with no accept step: the searching state is cleared and the
                // transition panel shows straight away.
                case "casual_match_ready":
                    Debug.Log("[Matchmaking] 🎮 Casual MM — комната найдена, панель без подтверждения");
                    isSearching = false;
                    isCasualMatchmakingFlow = true;
                    // The lookup order is the reverse of the matched branch: matchId first, then
                    // roomName.
                    currentMatchId = root["matchId"]?.ToString() ?? root["roomName"]?.ToString();
                    ClearMatchmakingSearchingStateForTransition();
                    ShowCasualMatchTransitionPanel(root);
                    break;

                case "match_found":
                {
                    Debug.Log("[Matchmaking] 🎉 match_found (legacy competitive path)");
                    string matchId = root["matchId"]?.ToString();
                    currentMatchId = matchId;
                    isSearching = false;
                    // A casual match found here leaves before the opponent is parsed, so
                    // OnMatchFound is not called for it.
                    isCasualMatchmakingFlow = root["casual"]?.Value<bool>() ?? false;

                    if (isCasualMatchmakingFlow)
                    {
                        ShowCasualMatchTransitionPanel(root);
                        break;
                    }

                    // Данные соперника из объекта opponent
                    OpponentData opponentData = new OpponentData();
                    // Without an opponent object every field keeps its default from new
                    // OpponentData(); with one, each missing key falls back, e.g. no username
                    // gives "Unknown" and no rating gives 0.
                    JToken oppToken = root["opponent"];
                    if (oppToken != null)
                    {
                        opponentData.id = oppToken["id"]?.Value<int>() ?? 0;
                        opponentData.username = oppToken["username"]?.ToString() ?? "Unknown";
                        opponentData.avatar_url = oppToken["avatar_url"]?.ToString() ?? "";
                        opponentData.rating = oppToken["rating"]?.Value<int>() ?? 0;
                    }
                    Debug.Log($"[Matchmaking] Соперник: {opponentData.username} (id={opponentData.id}), match_id: {matchId}");
                    OnMatchFound(opponentData);
                    break;
                }

                // Acknowledgement of our own accept; it only logs and changes no state, and other
                // statuses are ignored.
                case "accept_match_response":
                {
                    string st = root["status"]?.ToString();
                    if (st == "accepted")
                        Debug.Log("[Matchmaking] ✅ Сервер подтвердил наш accept");
                    else if (st == "error")
                        Debug.LogError($"[Matchmaking] ❌ Ошибка accept: {root["message"]}");
                    break;
                }

                case "opponent_accepted":
                    Debug.Log("[Matchmaking] 🎮 Противник принял матч!");
                    // The status string passed is "both_accepted", not "opponent_accepted".
                    UpdateOpponentAcceptStatus("both_accepted");
                    break;

                case "matchmaking_starting":
                    // Starts the visual that mm_match_start and both_accepted stop before joining.
                    StartMatchStartingVisual();
                    break;

                case "mm_match_start":
                    Debug.Log("[Matchmaking] 🎮 MM старт — загружаем карту!");
                    StopMatchStartingVisual();
                    // Loads the match from the unwrapped payload, the same call used for late
                    // joins above.
                    OnMatchStartJoinWS(root);
                    break;

                case "both_accepted":
                    // The older message name is handled exactly like mm_match_start.
                    Debug.Log("[Matchmaking] 🎮 both_accepted (legacy) → mm_match_start flow");
                    StopMatchStartingVisual();
                    OnMatchStartJoinWS(root);
                    break;

                // Rejection, cancellation, disconnect and expiry on the opponent side all end in
                // StopMatchmaking, so each resets the search the same way.
                case "opponent_rejected":
                    Debug.LogWarning("[Matchmaking] ⚠️ Противник отклонил матч");
                    StopMatchmaking();
                    break;

                // Our own rejection is acknowledged with a log only; nothing is stopped here.
                case "reject_match_response":
                    Debug.Log("[Matchmaking] ❌ Матч отклонён");
                    break;

                case "opponent_cancelled":
                    Debug.LogWarning("[Matchmaking] ⚠️ Противник отклонил поиск");
                    StopMatchmaking();
                    break;

                case "opponent_disconnected":
                    Debug.LogWarning("[Matchmaking] ⚠️ Противник отключился");
                    StopMatchmaking();
                    break;

                case "match_expired":
                    Debug.LogWarning("[Matchmaking] ⏰ Время подтверждения матча истекло");
                    StopMatchmaking();
                    break;

                // Only logs; local search state is not changed by this acknowledgement.
                case "cancel_matchmaking_response":
                    Debug.Log("[Matchmaking] ✅ Поиск отменён на сервере");
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Dispatcher for the general menu socket. An empty type is logged and dropped, and
        /// unlisted types are ignored.
        /// </summary>
        private void OnWebSocketMessage(string messageType, JObject data)
        {
            if (string.IsNullOrEmpty(messageType))
            {
                Debug.LogWarning("⚠️ [LobbyInvite] Message type is NULL or empty!");
                return;
            }
            
            // No spam logging for every message - only for key ones below
            JObject root = UnwrapWsPayload(data);

            switch (messageType)
            {
                // Creation, join, leave, public-list and invite messages get the raw data object,
                // while member, leader, status and match-start events get the unwrapped root.
                case "create_lobby_response":
                    OnLobbyCreated(data);
                    break;
                    
                case "join_lobby_response":
                case "accept_invite_response":
                    // Join and invite-accept responses share one path; only a top-level status of
                    // "error" in the raw data goes to OnLobbyJoinError, and any other or missing
                    // status counts as joined.
                    if ((data["status"]?.ToString()) == "error")
                        OnLobbyJoinError(data);
                    else
                        OnLobbyJoined(data);
                    break;
                    
                case "lobby_disbanded":
                    OnLobbyDisbanded(root);
                    break;
                    
                case "leave_lobby_response":
                    OnLobbyLeft(data);
                    break;
                    
                case "lobby_member_joined":
                    OnLobbyMemberJoined(root);
                    break;
                    
                case "lobby_member_left":
                    OnLobbyMemberLeft(root);
                    break;
                    
                case "lobby_leader_changed":
                    OnLobbyLeaderChanged(root);
                    break;
                    
                case "lobby_status_updated":
                    OnLobbyStatusUpdated(root);
                    break;
                    
                case "get_lobbies_response":
                    OnPublicLobbiesReceived(data);
                    break;
                    
                case "match_starting":
                    OnMatchStarting(root);
                    break;
                    
                case "lobby_message":
                    // Uses the raw data when it has a top-level message key, otherwise falls back
                    // to the unwrapped root.
                    OnLobbyChatMessageReceived(data["message"] != null ? data : root);
                    break;
                    
                case "send_lobby_message_response":
                    // Server acknowledgment - message will come through lobby_message event
                    break;
                    
                case "chat_private_message":
                    OnWsPrivateChatMessage(root);
                    break;

                case "chat_unread_update":
                    // The notification only triggers a fresh fetch of unread counts; the coroutine
                    // runs on this Menu, so it stops if the Menu's GameObject is deactivated or
                    // destroyed.
                    StartCoroutine(TallaFen.TS.Notifications.ChatUnreadStore.FetchFromServerCoroutine());
                    break;

                case "chat_clan_message":
                    OnWsClanChatMessage(root);
                    break;

                case "chat_global_message":
                    OnWsGlobalChatMessage(root);
                    break;
                    
                case "lobby_invite_sent":
                    Debug.Log($"📤 [LobbyInvite] INVITE SENT - showing invite card on sender's screen!");
                    OnLobbyInviteSent(data);
                    break;
                    
                case "send_lobby_invite_response":
                    // Server may respond with status confirmation
                    break;
                    
                case "pending_lobby_invites":
                    Debug.Log($"🎫 [LobbyInvite] Pending invites received");
                    OnPendingLobbyInvitesReceived(data);
                    break;
                    
                case "lobby_invite":
                    Debug.Log($"🎫 [LobbyInvite] INVITE RECEIVED from server!");
                    OnLobbyInviteReceived(data);
                    break;
                    
                case "lobby_invite_cancelled":
                    Debug.Log($"🚫 [LobbyInvite] INVITE CANCELLED by lobby leader!");
                    OnLobbyInviteCancelled(data);
                    break;
                    
                case "cancel_lobby_invites_response":
                    // Server may respond with status confirmation
                    break;

                case "active_match_room":
                {
                    // Сервер сообщил: игрок находится в активном MM матче — показываем Reconnect
                    string roomName = root["roomName"]?.ToString();
                    // A missing or empty roomName leaves every field and the UI unchanged.
                    if (!string.IsNullOrEmpty(roomName))
                    {
                        currentMatchRoomName = roomName;
                        // Only non-casual matches are reported, so the next refresh keeps the prompt.
                        isCasualMatchmakingFlow = false;
                        // The room is also mirrored into PlayerStatusManager when that singleton
                        // exists; without it only Menu keeps the name.
                        if (TallaFen.TS.Multiplayer.PlayerStatusManager.Instance != null)
                            TallaFen.TS.Multiplayer.PlayerStatusManager.Instance.activeMatchRoom = roomName;
                        ShowReconnectController();
                        Debug.Log($"[Menu] 🔄 active_match_room → Reconnect [{roomName}]");
                    }
                    break;
                }
                    
                case "market_funds_check_response":
                    // The controller is created or located first; the null-conditional call still
                    // skips quietly if it stays null.
                    EnsureInventoryController();
                    inventoryPanelController?.HandleMarketFundsCheckResponse(root);
                    break;

                case "market_changed":
                    // Массовая остановка маркета (FundsCheck bulk off)
                    EnsureInventoryController();
                    inventoryPanelController?.OnWsMarketChanged(root);
                    // The same payload goes to both the inventory panel and the local push
                    // manager.
                    TallaFen.TS.Notifications.LocalGamePushManager.HandleMarketChanged(root);
                    break;

                case "clan_get_members_response":
                {
                    // Резолвим pending-запрос по requestId, который сервер эхом возвращает
                    // во всех ветках clan_get_members_response.
                    string requestId = root["requestId"]?.ToString();
                    // Responses without a requestId, or with one that is no longer pending, are
                    // ignored.
                    if (!string.IsNullOrEmpty(requestId)
                        && pendingClanMembersRequests.TryGetValue(requestId, out var loadCallback))
                    {
                        // Removing before invoking means a second response with the same requestId
                        // finds nothing, so each callback runs at most once.
                        pendingClanMembersRequests.Remove(requestId);
                        loadCallback?.Invoke(root);
                    }
                    break;
                }

                case "clan_change_type_response":
                    EnsureClanController();
                    clanPanelController?.OnClanTypeChangeWsResponse(root);
                    break;

                case "clan_create_response":
                    EnsureClanController();
                    clanPanelController?.OnClanCreateWsResponse(root);
                    break;

                case "clan_application_received":
                    // Новая заявка на вступление — перезагружаем список заявок.
                    EnsureClanController();
                    // The payload content is not used; the list is simply reloaded.
                    clanPanelController?.LoadApplications();
                    break;

                case "activate_promo_code_response":
                    HandlePromoCodeWsResponse(root);
                    break;

                // All four payment types go through one shared path.
                case "payment_created":
                case "payment_success":
                case "payment_failed":
                case "payment_error":
                    // Route payment notifications directly to any payment manager present in scene.
                    // This avoids relying on one specific Menu/Bridge GameObject hierarchy.
                    var goldPurchaseManager = FindFirstObjectByType<GoldPurchaseManager>();
                    var meowDonationManager = FindFirstObjectByType<MeowCollectionDonationManager>();

                    var paymentPayload = new Dictionary<string, object>();
                    // Each top-level property becomes a string; nested objects or arrays become
                    // their JSON text, and a C# null value becomes an empty string.
                    foreach (var kv in root)
                    {
                        paymentPayload[kv.Key] = kv.Value != null ? kv.Value.ToString() : string.Empty;
                    }

                    // Both managers, when present, receive the same dictionary instance.
                    if (goldPurchaseManager != null)
                        goldPurchaseManager.HandlePaymentMessage(paymentPayload);
                    if (meowDonationManager != null)
                        meowDonationManager.HandlePaymentMessage(paymentPayload);

                    // The warning appears only when neither manager exists.
                    if (goldPurchaseManager == null && meowDonationManager == null)
                    {
                        Debug.LogWarning($"[Menu] Payment message '{messageType}' received, but no payment managers found");
                    }
                    break;

            }
        }

        /// <summary>
        /// Subscribes the Menu to friend events. The flag makes repeat calls do nothing, since
        /// adding the same handler twice to an event would run it twice per event.
        /// </summary>
        private void SubscribeFriendsRealtimeBridge()
        {
            if (_friendsRealtimeSubscribed)
                return;

            _friendsRealtimeSubscribed = true;
            FriendsRealtimeBridge.FriendRequestReceived += OnRealtimeFriendRequestReceived;
            FriendsRealtimeBridge.FriendRequestCancelled += OnRealtimeFriendRequestCancelled;
            FriendsRealtimeBridge.FriendAdded += OnRealtimeFriendAddedMenu;
            FriendsRealtimeBridge.FriendRemoved += OnRealtimeFriendRemovedMenu;
            FriendsRealtimeBridge.FriendResponded += OnRealtimeFriendResponded;
            FriendsRealtimeBridge.FriendSendRequestAck += OnRealtimeFriendSendAck;
            FriendsRealtimeBridge.FriendSendRequestFailed += OnRealtimeFriendSendFailed;
            FriendsRealtimeBridge.RegisterFriendListHandler(OnMenuFriendListAdded);
            FriendsRealtimeBridge.RegisterFriendListRemovedHandler(OnMenuFriendListRemoved);
            // Each menu-subscriber notification starts a coroutine on this Menu to reload the
            // incoming-requests counter.
            FriendsRealtimeBridge.RegisterMenuSubscriber(() =>
            {
                StartCoroutine(LoadNewRequestsCounterImmediate());
            });
        }

        /// <summary>
        /// Mirrors the subscribe list; calling it while not subscribed does nothing, and clearing
        /// the flag lets a later subscribe run again.
        /// </summary>
        private void UnsubscribeFriendsRealtimeBridge()
        {
            if (!_friendsRealtimeSubscribed)
                return;

            _friendsRealtimeSubscribed = false;
            FriendsRealtimeBridge.FriendRequestReceived -= OnRealtimeFriendRequestReceived;
            FriendsRealtimeBridge.FriendRequestCancelled -= OnRealtimeFriendRequestCancelled;
            FriendsRealtimeBridge.FriendAdded -= OnRealtimeFriendAddedMenu;
            FriendsRealtimeBridge.FriendRemoved -= OnRealtimeFriendRemovedMenu;
            FriendsRealtimeBridge.FriendResponded -= OnRealtimeFriendResponded;
            FriendsRealtimeBridge.FriendSendRequestAck -= OnRealtimeFriendSendAck;
            FriendsRealtimeBridge.FriendSendRequestFailed -= OnRealtimeFriendSendFailed;
            FriendsRealtimeBridge.UnregisterFriendListHandler(OnMenuFriendListAdded);
            FriendsRealtimeBridge.UnregisterFriendListRemovedHandler(OnMenuFriendListRemoved);
        }

        private void OnMenuFriendListAdded(FriendsRealtimeBridge.FriendAddedEvent evt)
        {
            // List-handler path: applies the friend row or queues it until a controller exists.
            NotifyFriendsListRealtime(evt);
        }

        private void OnMenuFriendListRemoved(FriendsRealtimeBridge.FriendRemovedEvent evt)
        {
            // Forwards only the id; the removal work happens in NotifyFriendsListRemoved.
            NotifyFriendsListRemoved(evt.FriendId);
        }

        private void OnRealtimeFriendSendFailed(int toUserId)
        {
            // The failure only logs and clears the pending state; no error dialog is shown.
            Debug.LogWarning($"[Menu] ❌ Friend request to {toUserId} failed on server");
            ClearFriendRequestPending(toUserId);
        }

        private void OnRealtimeFriendRequestReceived(FriendsRealtimeBridge.FriendRequestEvent evt)
        {
            // A negative counter is treated as zero before incrementing, so -3 becomes 1 and 4
            // becomes 5.
            _localIncomingRequestsCount = Mathf.Max(_localIncomingRequestsCount, 0) + 1;
            UpdateNewRequestsCounter(_localIncomingRequestsCount);
            Debug.Log($"[Menu] 📨 Incoming friend request from {evt.FromUserId} ({evt.Nickname})");
            // The counter and row are updated locally without reloading the list from the server.
            AppendIncomingFriendRequestRow(evt);
        }

        private void OnRealtimeFriendRequestCancelled(int userId)
        {
            RemoveIncomingRequestFromUi(userId);
            // The counter never drops below zero: 0 stays 0, and 3 becomes 2.
            _localIncomingRequestsCount = Mathf.Max(0, _localIncomingRequestsCount - 1);
            UpdateNewRequestsCounter(_localIncomingRequestsCount);
        }

        private void OnRealtimeFriendAddedMenu(FriendsRealtimeBridge.FriendAddedEvent evt)
        {
            // Ids of zero or below are ignored.
            if (evt.FriendId <= 0)
                return;

            ClearFriendRequestPending(evt.FriendId);
            RemoveIncomingRequestFromUi(evt.FriendId);
            UpdateFindFriendRowFriendship(evt.FriendId, true);
            // Строка друга уже добавлена через FriendAdded → OnMenuFriendListAdded → NotifyFriendsListRealtime
        }

        private void OnRealtimeFriendRemovedMenu(FriendsRealtimeBridge.FriendRemovedEvent evt)
        {
            // Ids of zero or below are ignored; the friends list row itself is removed through the
            // list-removed handler.
            if (evt.FriendId <= 0)
                return;

            ClearFriendRequestPending(evt.FriendId);
            UpdateFindFriendRowFriendship(evt.FriendId, false);
        }

        private void OnRealtimeFriendResponded(FriendsRealtimeBridge.FriendRespondEvent evt)
        {
            if (evt.FriendId <= 0)
                return;

            // On failure an error dialog is shown, and the incoming list is reloaded only when it
            // is on screen (friends tab 2, requests sub-tab 0).
            if (!evt.Success)
            {
                ShowOperationError("Друзья", "Не удалось обработать заявку.");
                if (currentFriendsTabIndex == 2 && currentRequestsTabIndex == 0)
                    StartCoroutine(LoadAndDisplayNewRequests());
                return;
            }

            // accepted and rejected are separate checks; any other status after a success changes
            // nothing.
            if (evt.RespondStatus == "accepted")
            {
                RemoveIncomingRequestFromUi(evt.FriendId);
                FriendsController friends = ResolveFriendsComponent();
                if (friends != null)
                    friends.StartCoroutine(friends.LoadFriendsList(true, true));
            }

            if (evt.RespondStatus == "rejected")
            {
                ClearFriendRequestPending(evt.FriendId);
                RemoveIncomingRequestFromUi(evt.FriendId);
                // Only the outgoing list (requests sub-tab 1) is reloaded, and only when it is on
                // screen.
                if (currentFriendsTabIndex == 2 && currentRequestsTabIndex == 1)
                    StartCoroutine(LoadAndDisplayOutgoingRequests());
            }
        }

        private void OnRealtimeFriendSendAck(int toUserId)
        {
            Debug.Log($"[Menu] ✅ Friend request ack from server for user {toUserId}");
            // Marks the request as sent, then refreshes the outgoing list if it is visible.
            MarkFriendRequestSent(toUserId);
            if (currentFriendsTabIndex == 2 && currentRequestsTabIndex == 1)
                StartCoroutine(LoadAndDisplayOutgoingRequests());
        }

        /// <summary>
        /// Обновляет список друзей из WebSocket.
        /// </summary>
        private void NotifyFriendsListRealtime(FriendsRealtimeBridge.FriendAddedEvent evt)
        {
            // Ids of zero or below are ignored, so no row or queue entry is made for them.
            if (evt.FriendId <= 0)
                return;

            FriendsController friends = ResolveFriendsComponent();
            if (friends != null)
            {
                // When a controller exists, the new friend is applied first and then any queued
                // friends are flushed in the same call.
                friends.AddOrUpdateFriendRealtime(evt);
                FlushPendingRealtimeFriends(friends);
            }
            else
            {
                // Without a controller the event waits in the queue until
                // FlushPendingRealtimeFriends finds one.
                QueuePendingRealtimeFriend(evt);
            }

            // The search row is marked as friend whether the event was applied or queued.
            UpdateFindFriendRowFriendship(evt.FriendId, true);
        }

        private void QueuePendingRealtimeFriend(FriendsRealtimeBridge.FriendAddedEvent evt)
        {
            // Keeps at most one queued event per FriendId; a repeated id is merged into the
            // existing entry instead of being appended.
            for (int i = 0; i < _pendingRealtimeFriends.Count; i++)
            {
                if (_pendingRealtimeFriends[i].FriendId == evt.FriendId)
                {
                    // The merged result is written back into the list slot, which keeps the change
                    // whether the event type is a class or a struct.
                    _pendingRealtimeFriends[i] = MergeFriendAddedEvents(_pendingRealtimeFriends[i], evt);
                    return;
                }
            }

            _pendingRealtimeFriends.Add(evt);
        }

        private static FriendsRealtimeBridge.FriendAddedEvent MergeFriendAddedEvents(
            FriendsRealtimeBridge.FriendAddedEvent existing,
            FriendsRealtimeBridge.FriendAddedEvent incoming)
        {
            // Non-empty text from the newer event overwrites and empty strings never do: existing
            // Nickname "A" with incoming "" stays "A", while incoming "B" gives "B". IsDeveloper
            // is OR-ed, so once true it stays true, and FriendId is left as it was.
            if (!string.IsNullOrEmpty(incoming.Nickname))
                existing.Nickname = incoming.Nickname;
            if (!string.IsNullOrEmpty(incoming.AvatarUrl))
                existing.AvatarUrl = incoming.AvatarUrl;
            existing.IsDeveloper = incoming.IsDeveloper || existing.IsDeveloper;
            if (!string.IsNullOrEmpty(incoming.MiniProfileBackgroundUrl))
                existing.MiniProfileBackgroundUrl = incoming.MiniProfileBackgroundUrl;
            if (!string.IsNullOrEmpty(incoming.FonMiniOn))
                existing.FonMiniOn = incoming.FonMiniOn;

            return existing;
        }

        /// <summary>
        /// Replays queued friend events into a controller, resolving one when none is passed in.
        /// </summary>
        public void FlushPendingRealtimeFriends(FriendsController friends = null)
        {
            if (_pendingRealtimeFriends.Count == 0)
                return;

            if (friends == null)
                friends = ResolveFriendsComponent();
            // With no controller found the queue is left intact for a later call.
            if (friends == null)
                return;

            for (int i = 0; i < _pendingRealtimeFriends.Count; i++)
                friends.AddOrUpdateFriendRealtime(_pendingRealtimeFriends[i]);

            // The queue is cleared only after every queued event has been applied.
            _pendingRealtimeFriends.Clear();
        }

        private void NotifyFriendsListRemoved(int friendId)
        {
            // Removal also drops pending request state, the search row's friend mark and status
            // watching; a missing controller only skips the list update.
            if (friendId <= 0)
                return;

            FriendsController friends = ResolveFriendsComponent();
            friends?.OnFriendDeletedInternal(friendId);
            ClearFriendRequestPending(friendId);
            UpdateFindFriendRowFriendship(friendId, false);
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.Instance.RemoveStatusWatchUser(friendId);
        }

        /// <summary>
        /// Lookup order is the assigned panel field, then the static Instance, then a scene search
        /// that includes inactive objects; all three can come up empty, so callers must handle
        /// null.
        /// </summary>
        private FriendsController ResolveFriendsComponent()
        {
            if (friendsPanelController != null)
                return friendsPanelController;
            if (FriendsController.Instance != null)
                return FriendsController.Instance;
            return FindAnyObjectByType<FriendsController>(FindObjectsInactive.Include);
        }
    }
}
