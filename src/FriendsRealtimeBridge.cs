/*
 * Turns friend-related WebSocket messages into typed events for the menu and friend-list UI, and
 * holds them back while nobody is listening. HandleWsMessage parses each known message type, drops
 * those without a positive user id, and calls one Emit method. That method raises the public event
 * or the registered list handler, or else appends to a static pending list. The Register methods
 * store a handler or run a subscribing action, then replay and clear the matching pending lists,
 * so events that arrived before the UI existed are still delivered once. ClearPendingEvents
 * empties every buffer, so buffered events from one account are not replayed for the next.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Мост WS-событий друзей между MultiplayerManager (нет WS в меню) и MenuFriends / списком друзей.
/// </summary>
public static class FriendsRealtimeBridge
{
    /// <summary>
    /// Pending buffers, one per event kind. They are static and live for the whole process until
    /// ClearPendingEvents or a replay empties them. There is no pending list for send-request
    /// failures.
    /// </summary>
    private static readonly List<FriendRequestEvent> _pendingRequests = new List<FriendRequestEvent>();
    private static readonly List<FriendAddedEvent> _pendingAdded = new List<FriendAddedEvent>();
    private static readonly List<FriendRemovedEvent> _pendingRemoved = new List<FriendRemovedEvent>();
    private static readonly List<int> _pendingCancelled = new List<int>();
    private static readonly List<int> _pendingSendAck = new List<int>();
    private static readonly List<FriendRespondEvent> _pendingRespond = new List<FriendRespondEvent>();

    /// <summary>
    /// Only one friend-list handler of each kind is kept; registering another replaces it rather
    /// than adding to it.
    /// </summary>
    private static Action<FriendAddedEvent> _friendListHandler;
    private static Action<FriendRemovedEvent> _friendListRemovedHandler;

    public struct FriendRequestEvent
    {
        public int FromUserId;
        public string Nickname;
        public string AvatarUrl;
        public int AvatarVersion;
    }

    public struct FriendAddedEvent
    {
        public int FriendId;
        public string Nickname;
        public string AvatarUrl;
        public bool IsDeveloper;
        public string MiniProfileBackgroundUrl;
        public string FonMiniOn;
    }

    public struct FriendRemovedEvent
    {
        public int FriendId;
    }

    public struct FriendRespondEvent
    {
        public int FriendId;
        public string RespondStatus;
        public bool Success;
    }

    /// <summary>Входящая заявка в друзья.</summary>
    public static event Action<FriendRequestEvent> FriendRequestReceived;
    /// <summary>Отправитель отменил заявку до ответа на ваш WS (сбросить «Отправлен»).</summary>
    public static event Action<int> FriendRequestCancelled;
    /// <summary>Взаимное добавление / разовое уведомление о новом друге (только очередь, без кнопок).</summary>
    public static event Action<FriendAddedEvent> FriendAdded;
    /// <summary>Удаление из друзей (вы или соперник).</summary>
    public static event Action<FriendRemovedEvent> FriendRemoved;
    /// <summary>Не отправитель наш ответ — обновить лист меню (acceptedall = новый друг).</summary>
    public static event Action<FriendRespondEvent> FriendResponded;
    /// <summary>Сервер подтвердил заявку (success) — лист меню «Отправлен», без перезахода.</summary>
    public static event Action<int> FriendSendRequestAck;
    /// <summary>Сервер отклонил send_request — убрать «Отправлен» без перезахода.</summary>
    public static event Action<int> FriendSendRequestFailed;

    /// <summary>Вызывается из MultiplayerManager.ProcessWebSocketMessage.</summary>
    public static void HandleWsMessage(string messageType, JObject data)
    {
        // A missing type or null payload is ignored; unknown types fall through the switch and are
        // dropped too.
        if (string.IsNullOrEmpty(messageType) || data == null)
            return;

        switch (messageType)
        {
            case "friend_request_received":
                {
                    // The avatar URL is taken from avatarUrl, or from profile_image when that key
                    // is absent; missing strings become empty and missing numbers 0.
                    var evt = new FriendRequestEvent
                    {
                        FromUserId = data["fromUserId"]?.Value<int>() ?? 0,
                        Nickname = data["nickname"]?.ToString() ?? "",
                        AvatarUrl = data["avatarUrl"]?.ToString() ?? data["profile_image"]?.ToString() ?? "",
                        AvatarVersion = data["avatar_version"]?.Value<int>() ?? 0
                    };
                    // A request with no positive sender id is dropped before any event or buffer
                    // sees it.
                    if (evt.FromUserId <= 0)
                        return;
                    EmitRequest(evt);
                    break;
                }
            // Cancellation and decline are both reported through the same cancelled event,
            // carrying the other user's id.
            case "friend_request_cancelled":
            case "friend_request_declined":
                {
                    int from = data["fromUserId"]?.Value<int>() ?? 0;
                    if (from <= 0)
                        return;
                    EmitCancelled(from);
                    break;
                }
            case "friend_added":
            // A profile sync is parsed and emitted exactly like a new friend, so a list handler
            // can receive an id it already holds and should treat it as an update.
            case "friend_profile_sync":
                {
                    var evt = ParseFriendAdded(data);
                    if (evt.FriendId <= 0)
                        return;
                    EmitAdded(evt);
                    break;
                }
            case "friend_removed":
                {
                    int id = data["friendId"]?.Value<int>() ?? 0;
                    if (id <= 0)
                        return;
                    EmitRemoved(new FriendRemovedEvent { FriendId = id });
                    break;
                }
            // Unlike the other cases, a respond response is emitted without checking the friend
            // id, and Success is true only for the exact status string success.
            case "friend_respond_response":
                {
                    var evt = new FriendRespondEvent
                    {
                        Success = (data["status"]?.ToString() ?? "") == "success",
                        FriendId = data["friendId"]?.Value<int>() ?? 0,
                        RespondStatus = data["respondStatus"]?.ToString() ?? ""
                    };
                    EmitRespond(evt);
                    break;
                }
            case "friend_send_request_response":
                {
                    // friendId is read only when toUserId is absent from the payload. Example:
                    // toUserId 12 with status success emits an ack for 12; friendId 12 with status
                    // error emits a failure for 12; any status with no positive id emits nothing.
                    int toUser = data["toUserId"]?.Value<int>() ?? data["friendId"]?.Value<int>() ?? 0;
                    string rs = data["status"]?.ToString() ?? "";
                    if (rs == "success")
                    {
                        if (toUser <= 0)
                            return;
                        Debug.Log($"[FriendsRealtimeBridge] ✅ friend_send_request ack toUserId={toUser}");
                        EmitSendAck(toUser);
                    }
                    else if (toUser > 0)
                    {
                        string reason = data["message"]?.ToString() ?? "";
                        Debug.LogWarning($"[FriendsRealtimeBridge] ❌ friend_send_request failed toUserId={toUser}: {reason}");
                        EmitSendFailed(toUser);
                    }
                    break;
                }
            case "friend_remove_response":
                {
                    // A remove response counts only on success and is then routed through the same
                    // removed path as a friend_removed push.
                    if ((data["status"]?.ToString() ?? "") != "success")
                        return;
                    int id = data["friendId"]?.Value<int>() ?? 0;
                    if (id <= 0)
                        return;
                    EmitRemoved(new FriendRemovedEvent { FriendId = id });
                    break;
                }
        }
    }

    /// <summary>Сброс буферов при logout/смене аккаунта (иначе уведомления чужого userId).</summary>
    public static void ClearPendingEvents()
    {
        // Clears only the buffers; registered list handlers and event subscribers stay in place.
        _pendingRequests.Clear();
        _pendingAdded.Clear();
        _pendingRemoved.Clear();
        _pendingCancelled.Clear();
        _pendingSendAck.Clear();
        _pendingRespond.Clear();
    }

    /// <summary>Регистрация меню + выдача отложенных событий.</summary>
    public static void RegisterMenuSubscriber(Action flushAction)
    {
        // The flush action runs before the replay, so if it subscribes handlers to the menu
        // events, the buffered events reach them straight away.
        flushAction?.Invoke();
        ReplayPendingToMenu();
    }

    public static void RegisterFriendListHandler(Action<FriendAddedEvent> handler)
    {
        // Registering replays buffered added and removed events to whichever list handlers are set
        // at that moment.
        _friendListHandler = handler;
        ReplayPendingToFriends();
    }

    public static void UnregisterFriendListHandler(Action<FriendAddedEvent> handler)
    {
        // Only the handler currently stored is cleared, so an older instance unregistering late
        // cannot remove a newer one's handler.
        if (_friendListHandler == handler)
            _friendListHandler = null;
    }

    public static void RegisterFriendListRemovedHandler(Action<FriendRemovedEvent> handler)
    {
        _friendListRemovedHandler = handler;
        ReplayPendingToFriends();
    }

    public static void UnregisterFriendListRemovedHandler(Action<FriendRemovedEvent> handler)
    {
        if (_friendListRemovedHandler == handler)
            _friendListRemovedHandler = null;
    }

    public static void RegisterFriendsSubscriber(Action flushAction)
    {
        flushAction?.Invoke();
        ReplayPendingToFriends();
    }

    /// <summary>
    /// Builds a friend record with defaults for missing keys: empty strings, IsDeveloper false and
    /// FonMiniOn the string 0.
    /// </summary>
    private static FriendAddedEvent ParseFriendAdded(JObject data)
    {
        return new FriendAddedEvent
        {
            FriendId = data["friendId"]?.Value<int>() ?? 0,
            Nickname = data["nickname"]?.ToString() ?? "",
            AvatarUrl = data["avatarUrl"]?.ToString() ?? data["profile_image"]?.ToString() ?? "",
            IsDeveloper = data["isDeveloper"]?.Value<bool>() ?? false,
            MiniProfileBackgroundUrl = data["miniProfileBackgroundUrl"]?.ToString() ?? "",
            FonMiniOn = data["fonMINIOn"]?.ToString() ?? "0"
        };
    }

    private static void EmitRequest(FriendRequestEvent evt)
    {
        // The menu event either receives the request now or the request waits in the buffer;
        // exceptions thrown by subscribers are logged and do not stop message handling.
        if (FriendRequestReceived != null)
        {
            try { FriendRequestReceived(evt); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] request: {e.Message}"); }
        }
        else
            _pendingRequests.Add(evt);
    }

    private static void EmitCancelled(int userId)
    {
        if (FriendRequestCancelled != null)
        {
            try { FriendRequestCancelled(userId); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] cancel: {e.Message}"); }
        }
        else
            _pendingCancelled.Add(userId);
    }

    /// <summary>
    /// The FriendAdded event is raised whether or not a list handler exists, but only the
    /// list-handler side is buffered; subscribers that join later get nothing replayed from this
    /// event.
    /// </summary>
    private static void EmitAdded(FriendAddedEvent evt)
    {
        if (FriendAdded != null)
        {
            try { FriendAdded(evt); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] added ui: {e.Message}"); }
        }

        if (_friendListHandler != null)
        {
            try { _friendListHandler(evt); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] added list: {e.Message}"); }
        }
        else
        {
            // An already buffered friend is merged with the new data instead of being added twice.
            for (int i = 0; i < _pendingAdded.Count; i++)
            {
                if (_pendingAdded[i].FriendId != evt.FriendId)
                    continue;
                _pendingAdded[i] = MergeFriendAddedEvents(_pendingAdded[i], evt);
                return;
            }
            _pendingAdded.Add(evt);
        }
    }

    /// <summary>
    /// Non-empty incoming strings overwrite stored ones, empty ones keep the old value, and
    /// IsDeveloper stays true once either side is true. Example: stored nickname Ann with an empty
    /// avatar, plus incoming empty nickname with avatar URL x, gives Ann with x.
    /// </summary>
    private static FriendAddedEvent MergeFriendAddedEvents(FriendAddedEvent existing, FriendAddedEvent incoming)
    {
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
    /// Removals are buffered for the list handler without merging, so the same id may be replayed
    /// more than once.
    /// </summary>
    private static void EmitRemoved(FriendRemovedEvent evt)
    {
        if (FriendRemoved != null)
        {
            try { FriendRemoved(evt); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] removed ui: {e.Message}"); }
        }

        if (_friendListRemovedHandler != null)
        {
            try { _friendListRemovedHandler(evt); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] removed list: {e.Message}"); }
        }
        else
        {
            _pendingRemoved.Add(evt);
        }
    }

    private static void EmitRespond(FriendRespondEvent evt)
    {
        if (FriendResponded != null)
        {
            try { FriendResponded(evt); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] respond: {e.Message}"); }
        }
        else
        {
            _pendingRespond.Add(evt);
        }
    }

    /// <summary>
    /// Send failures have no buffer: with no subscriber the failure is dropped.
    /// </summary>
    private static void EmitSendFailed(int toUserId)
    {
        if (FriendSendRequestFailed != null)
        {
            try { FriendSendRequestFailed(toUserId); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] send fail: {e.Message}"); }
        }
    }

    private static void EmitSendAck(int toUserId)
    {
        if (FriendSendRequestAck != null)
        {
            try { FriendSendRequestAck(toUserId); }
            catch (Exception e) { Debug.LogWarning($"[FriendsRealtimeBridge] send ack: {e.Message}"); }
        }
        else
        {
            _pendingSendAck.Add(toUserId);
        }
    }

    /// <summary>
    /// The replay runs only if at least one of the four menu events has a subscriber. It then
    /// invokes and clears all four buffers, so items for an event that still has no subscriber are
    /// discarded. Replay exceptions are swallowed silently.
    /// </summary>
    private static void ReplayPendingToMenu()
    {
        if (FriendRequestReceived == null && FriendRequestCancelled == null &&
            FriendResponded == null && FriendSendRequestAck == null)
            return;

        for (int i = 0; i < _pendingRequests.Count; i++)
        {
            try { FriendRequestReceived?.Invoke(_pendingRequests[i]); }
            catch { /* ignore */ }
        }
        _pendingRequests.Clear();

        for (int i = 0; i < _pendingCancelled.Count; i++)
        {
            try { FriendRequestCancelled?.Invoke(_pendingCancelled[i]); }
            catch { /* ignore */ }
        }
        _pendingCancelled.Clear();

        for (int i = 0; i < _pendingRespond.Count; i++)
        {
            try { FriendResponded?.Invoke(_pendingRespond[i]); }
            catch { /* ignore */ }
        }
        _pendingRespond.Clear();

        for (int i = 0; i < _pendingSendAck.Count; i++)
        {
            try { FriendSendRequestAck?.Invoke(_pendingSendAck[i]); }
            catch { /* ignore */ }
        }
        _pendingSendAck.Clear();
    }

    /// <summary>
    /// Each list buffer is replayed and cleared only when its own handler is set, so added and
    /// removed events wait independently.
    /// </summary>
    private static void ReplayPendingToFriends()
    {
        if (_friendListHandler != null)
        {
            for (int i = 0; i < _pendingAdded.Count; i++)
            {
                try { _friendListHandler(_pendingAdded[i]); }
                catch { /* ignore */ }
            }
            _pendingAdded.Clear();
        }

        if (_friendListRemovedHandler != null)
        {
            for (int i = 0; i < _pendingRemoved.Count; i++)
            {
                try { _friendListRemovedHandler(_pendingRemoved[i]); }
                catch { /* ignore */ }
            }
            _pendingRemoved.Clear();
        }
    }
}
