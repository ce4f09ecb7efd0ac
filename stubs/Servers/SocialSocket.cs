// Stand-in of the game's servers: the social WebSocket (presence, friends, chats, clans, promo codes,
// battle pass, market funds and inventory events). Lobbies are in SocialSocketLobbies.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class SocialSocket
    {
        private readonly Store _store;
        private readonly List<SocketPeer> _peers = new List<SocketPeer>();

        public SocialSocket(Store store)
        {
            _store = store;
            store.PushSocial = Push;
            store.BroadcastSocial = message =>
            {
                foreach (SocketPeer peer in _peers.Where(p => p.UserId > 0))
                    peer.Send(message);
            };
        }

        public async Task Handle(HttpContext context, CancellationToken stop)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            await SocketPeer.Run(socket, _store.Sync, Opened, Received, Closed, stop);
        }

        internal bool IsOnline(int userId)
        {
            return _peers.Any(p => p.UserId == userId);
        }

        private void Push(int userId, JObject message)
        {
            foreach (SocketPeer peer in _peers.Where(p => p.UserId == userId))
                peer.Send(message);
        }

        private void Opened(SocketPeer peer)
        {
            _peers.Add(peer);
            peer.Send(new JObject { ["type"] = "connected", ["server"] = "social", ["timestamp"] = DateTime.UtcNow.ToString("o") });
        }

        private void Closed(SocketPeer peer)
        {
            _peers.Remove(peer);
            if (peer.UserId <= 0 || IsOnline(peer.UserId))
                return;
            User user = _store.UserOrNull(peer.UserId);
            if (user == null)
                return;
            LeaveLobby(user);
            SetStatus(user, "offline");
        }

        private static JObject Reply(string type, JObject request, string error, JObject extra = null)
        {
            var reply = new JObject { ["type"] = type, ["status"] = error == null ? "success" : "error" };
            if (request["requestId"] != null)
                reply["requestId"] = request["requestId"];
            if (error != null)
                reply["message"] = error;
            if (extra != null)
                reply.Merge(extra);
            return reply;
        }

        private void Received(SocketPeer peer, string type, JObject m)
        {
            if (type == "ping")
            {
                peer.Send(new JObject { ["type"] = "pong", ["t"] = m["t"] });
                return;
            }
            if (type == "register_player")
            {
                Register(peer, m);
                return;
            }
            User me = _store.UserOrNull(peer.UserId);
            if (me == null)
            {
                peer.Send(Reply(type + "_response", m, "register_player first"));
                return;
            }
            if (HandleLobby(peer, me, type, m))
                return;
            string error;
            switch (type)
            {
                case "set_status":
                    SetStatus(me, m["status"]?.ToString() ?? "online");
                    return;
                case "query_status":
                {
                    int id = m["userId"]?.Value<int>() ?? 0;
                    peer.Watched.Add(id);
                    peer.Send(new JObject { ["type"] = "query_status_response", ["userId"] = id, ["playerStatus"] = StatusOf(id) });
                    return;
                }
                case "query_statuses":
                {
                    var statuses = new JObject();
                    foreach (int id in (m["userIds"] as JArray ?? new JArray()).Select(t => t.Value<int>()))
                    {
                        peer.Watched.Add(id);
                        statuses[id.ToString()] = StatusOf(id);
                    }
                    peer.Send(new JObject { ["type"] = "query_statuses_response", ["statuses"] = statuses });
                    return;
                }
                case "friend_send_request":
                {
                    int to = m["friendId"]?.Value<int>() ?? 0;
                    error = _store.SendFriendRequest(me, to);
                    peer.Send(Reply("friend_send_request_response", m, error, new JObject { ["toUserId"] = to, ["friendId"] = to }));
                    return;
                }
                case "friend_respond":
                {
                    int from = m["friendId"]?.Value<int>() ?? 0;
                    string answer = m["status"]?.ToString() ?? "";
                    error = _store.RespondFriendRequest(me, from, answer == "accepted");
                    peer.Send(Reply("friend_respond_response", m, error, new JObject { ["friendId"] = from, ["respondStatus"] = answer }));
                    return;
                }
                case "friend_cancel_request":
                    _store.CancelFriendRequest(me, m["friendId"]?.Value<int>() ?? 0);
                    return;
                case "friend_remove":
                {
                    int other = m["friendId"]?.Value<int>() ?? 0;
                    error = _store.RemoveFriend(me, other) ? null : "Not friends";
                    peer.Send(Reply("friend_remove_response", m, error, new JObject { ["friendId"] = other }));
                    return;
                }
                case "chat_private_send":
                {
                    User to = _store.UserOrNull(m["toUserId"]?.Value<int>() ?? 0);
                    string content = m["content"]?.ToString() ?? "";
                    if (to != null && content.Length > 0)
                        _store.PostPrivateMessage(me, to, content);
                    return;
                }
                case "chat_clan_send":
                    _store.PostClanMessage(me, _store.ClanById(m["clanId"]?.ToString()), m["content"]?.ToString() ?? "");
                    return;
                case "chat_global_send":
                    error = _store.PostGlobalMessage(me, m["content"]?.ToString() ?? "");
                    if (error != null)
                        peer.Send(Reply("chat_global_send_response", m, error));
                    return;
                case "battle_pass_get":
                    peer.Send(BattlePassReply("battle_pass_state_response", m, me, null, null));
                    return;
                case "battle_pass_claim_quest":
                {
                    JArray granted = new JArray();
                    error = WrongEvent(m) ?? _store.ClaimQuest(me, m["questId"]?.ToString() ?? "", out granted);
                    peer.Send(BattlePassReply("battle_pass_claim_response", m, me, error, granted));
                    return;
                }
                case "activate_promo_code":
                {
                    error = _store.ActivatePromoCode(me, m["code"]?.ToString(), out PromoCode promo);
                    peer.Send(Reply("activate_promo_code_response", m, error, error != null ? null : new JObject
                    {
                        ["rewardType"] = promo.RewardType, ["rewardValue"] = promo.RewardValue, ["gold"] = me.Gold,
                        ["rubles"] = me.Rubles,
                    }));
                    return;
                }
                case "clan_create":
                {
                    error = _store.CreateClan(me, m["clanName"]?.ToString(), m["clanTag"]?.ToString(), out Clan clan);
                    var extra = new JObject { ["gold"] = me.Gold };
                    if (clan != null)
                    {
                        extra["clanId"] = clan.Id.ToString();
                        extra["clan"] = _store.ClanJson(clan, me.Id);
                    }
                    peer.Send(Reply("clan_create_response", m, error, extra));
                    return;
                }
                case "clan_change_type":
                    error = _store.SetClanType(me, _store.ClanById(m["clanId"]?.ToString()), m["status"]?.ToString());
                    peer.Send(Reply("clan_change_type_response", m, error, new JObject { ["clanId"] = m["clanId"], ["clanType"] = m["status"] }));
                    return;
                case "market_check_funds":
                {
                    string currency = (m["currency"]?.ToString() ?? "gold").ToLowerInvariant();
                    int current = currency.StartsWith("rub", StringComparison.Ordinal) ? me.Rubles : me.Gold;
                    int amount = m["amount"]?.Value<int>() ?? 0;
                    peer.Send(Reply("market_funds_check_response", m, null, new JObject
                    {
                        ["hasEnough"] = current >= amount, ["currentAmount"] = current, ["currency"] = currency,
                    }));
                    return;
                }
                default:
                    _store.NoteMatchMessage(me, type, m);
                    return;
            }
        }

        private void Register(SocketPeer peer, JObject m)
        {
            int userId = m["userId"]?.Value<int>() ?? 0;
            string token = m["sessionToken"]?.ToString() ?? m["token"]?.ToString() ?? "";
            User user = _store.Authorize(userId, token);
            if (user == null)
            {
                peer.Send(new JObject { ["type"] = "register_player_response", ["status"] = "error", ["userId"] = userId, ["message"] = "Invalid session" });
                return;
            }
            peer.UserId = user.Id;
            peer.Token = token;
            peer.Nickname = m["nickname"]?.ToString() ?? user.Nickname;
            foreach (JToken id in m["watchUserIds"] as JArray ?? new JArray())
                peer.Watched.Add(id.Value<int>());
            peer.Send(new JObject
            {
                ["type"] = "register_player_response", ["status"] = "success", ["userId"] = user.Id,
                ["nickname"] = user.Nickname, ["timestamp"] = DateTime.UtcNow.ToString("o"),
            });
            var statuses = new JObject();
            foreach (int id in user.Friends.Concat(peer.Watched).Distinct())
                statuses[id.ToString()] = StatusOf(id);
            peer.Send(new JObject { ["type"] = "sync_all_statuses", ["statuses"] = statuses });
            SendPendingInvites(peer, user);
            SetStatus(user, user.Status == "offline" ? "online" : user.Status);
        }

        private string StatusOf(int userId)
        {
            User user = _store.UserOrNull(userId);
            return user == null || !IsOnline(userId) ? "offline" : user.Status;
        }

        /// <summary>Stores the status and tells every connection that watches or befriends the user.</summary>
        private void SetStatus(User user, string status)
        {
            user.Status = string.IsNullOrEmpty(status) ? "online" : status;
            var update = new JObject { ["type"] = "status_update", ["userId"] = user.Id, ["status"] = StatusOf(user.Id) };
            foreach (SocketPeer peer in _peers.Where(p => p.UserId > 0 && p.UserId != user.Id))
            {
                User other = _store.UserOrNull(peer.UserId);
                if (peer.Watched.Contains(user.Id) || (other != null && other.Friends.Contains(user.Id)))
                    peer.Send(update);
            }
        }

        private string WrongEvent(JObject m)
        {
            int eventId = m["eventId"]?.Value<int>() ?? _store.BattlePassEventId;
            return eventId == _store.BattlePassEventId ? null : "Unknown battle pass event";
        }

        private JObject BattlePassReply(string type, JObject m, User me, string error, JArray granted)
        {
            error = error ?? WrongEvent(m);
            JObject state = error == null ? _store.BattlePassStateJson(me) : new JObject();
            state.Remove("status");
            if (granted != null)
                state["rewardsGranted"] = granted;
            if (m["questId"] != null)
                state["questId"] = m["questId"];
            return Reply(type, m, error, state);
        }
    }
}
