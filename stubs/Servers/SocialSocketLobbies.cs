// Stand-in of the game's servers: the party lobbies of the social WebSocket (create, join, invites,
// lobby chat, status and match start).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class SocialSocket
    {
        /// <summary>Most members a party lobby takes.</summary>
        public const int LobbySize = 5;

        private bool HandleLobby(SocketPeer peer, User me, string type, JObject m)
        {
            Lobby lobby = _store.LobbyOf(me.Id);
            switch (type)
            {
                case "create_lobby":
                {
                    LeaveLobby(me);
                    lobby = new Lobby
                    {
                        Id = "lobby_" + _store.NextId(), LeaderId = me.Id,
                        Type = string.IsNullOrEmpty(m["lobbyType"]?.ToString()) ? "public" : m["lobbyType"].ToString(),
                        GameMode = m["gameMode"]?.ToString() ?? "", Map = m["map"]?.ToString() ?? "",
                    };
                    lobby.Members.Add(me.Id);
                    lobby.Nicknames[me.Id] = me.Nickname;
                    _store.Lobbies[lobby.Id] = lobby;
                    peer.Send(Reply("create_lobby_response", m, null, new JObject { ["lobbyId"] = lobby.Id, ["lobby"] = LobbyJson(lobby) }));
                    return true;
                }
                case "join_lobby":
                case "accept_invite":
                    JoinLobby(peer, me, type + "_response", m);
                    return true;
                case "leave_lobby":
                {
                    string left = lobby?.Id;
                    LeaveLobby(me);
                    peer.Send(Reply("leave_lobby_response", m, left == null ? "Not in a lobby" : null, new JObject { ["lobbyId"] = left }));
                    return true;
                }
                case "update_lobby_status":
                    if (lobby == null || lobby.LeaderId != me.Id)
                        return true;
                    lobby.GameMode = m["gameMode"]?.ToString() ?? "";
                    lobby.Map = m["map"]?.ToString() ?? "";
                    ToLobby(lobby, new JObject { ["type"] = "lobby_status_updated", ["lobbyId"] = lobby.Id, ["gameMode"] = lobby.GameMode, ["map"] = lobby.Map });
                    return true;
                case "start_match":
                    if (lobby == null || lobby.LeaderId != me.Id)
                        return true;
                    lobby.MatchInProgress = true;
                    ToLobby(lobby, new JObject
                    {
                        ["type"] = "match_starting", ["lobbyId"] = lobby.Id, ["gameMode"] = lobby.GameMode,
                        ["map"] = lobby.Map, ["members"] = new JArray(lobby.Members),
                    });
                    return true;
                case "send_lobby_message":
                {
                    string text = m["message"]?.ToString() ?? "";
                    if (lobby != null && text.Length > 0)
                    {
                        ToLobby(lobby, new JObject
                        {
                            ["type"] = "lobby_message", ["lobbyId"] = lobby.Id, ["userId"] = me.Id,
                            ["nickname"] = me.Nickname, ["message"] = text,
                            ["timestamp"] = DateTime.UtcNow.ToString("o"),
                        });
                    }
                    peer.Send(Reply("send_lobby_message_response", m, lobby == null ? "Not in a lobby" : null));
                    return true;
                }
                case "send_lobby_invite":
                {
                    User target = _store.UserOrNull(m["targetUserId"]?.Value<int>() ?? 0);
                    string error = lobby == null || lobby.Id != m["lobbyId"]?.ToString() ? "Not in this lobby"
                        : target == null ? "User not found"
                        : lobby.Members.Contains(target.Id) ? "Already in the lobby" : null;
                    if (error == null)
                    {
                        lobby.Invited.Add(target.Id);
                        Push(target.Id, InviteJson(lobby));
                        peer.Send(new JObject
                        {
                            ["type"] = "lobby_invite_sent", ["lobbyId"] = lobby.Id, ["targetUserId"] = target.Id,
                            ["targetNickname"] = target.Nickname, ["targetAvatarUrl"] = target.ProfileImage,
                            ["isOnline"] = IsOnline(target.Id),
                        });
                    }
                    peer.Send(Reply("send_lobby_invite_response", m, error));
                    return true;
                }
                case "cancel_lobby_invites":
                {
                    Lobby target = _store.Lobbies.TryGetValue(m["lobbyId"]?.ToString() ?? "", out var l) ? l : null;
                    bool allowed = target != null && target.LeaderId == me.Id;
                    if (allowed)
                    {
                        foreach (int id in (m["invitedPlayerIds"] as JArray ?? new JArray()).Select(t => t.Value<int>()))
                        {
                            if (target.Invited.Remove(id))
                                Push(id, new JObject { ["type"] = "lobby_invite_cancelled", ["fromUserId"] = me.Id, ["lobbyId"] = target.Id });
                        }
                    }
                    peer.Send(Reply("cancel_lobby_invites_response", m, allowed ? null : "Not the lobby leader"));
                    return true;
                }
            }
            return false;
        }

        private void JoinLobby(SocketPeer peer, User me, string replyType, JObject m)
        {
            string id = m["lobbyId"]?.ToString() ?? "";
            if (!_store.Lobbies.TryGetValue(id, out Lobby lobby))
            {
                peer.Send(LobbyError(replyType, m, "not_found", "Лобби не найдено"));
                return;
            }
            if (!lobby.Members.Contains(me.Id))
            {
                bool invited = lobby.Invited.Contains(me.Id);
                User leader = _store.UserOrNull(lobby.LeaderId);
                if (lobby.Type == "private" && !invited)
                {
                    peer.Send(LobbyError(replyType, m, "private_no_invite", "Лобби закрыто"));
                    return;
                }
                if (lobby.Type == "friends" && !invited && (leader == null || !leader.Friends.Contains(me.Id)))
                {
                    peer.Send(LobbyError(replyType, m, "friends_only", "Лобби только для друзей"));
                    return;
                }
                if (lobby.Members.Count >= LobbySize)
                {
                    peer.Send(LobbyError(replyType, m, "full", "Лобби заполнено"));
                    return;
                }
                LeaveLobby(me);
                lobby.Members.Add(me.Id);
                lobby.Invited.Remove(me.Id);
            }
            lobby.Nicknames[me.Id] = string.IsNullOrEmpty(m["nickname"]?.ToString()) ? me.Nickname : m["nickname"].ToString();
            var invitedInfo = new JArray(lobby.Invited.Select(_store.UserOrNull).Where(u => u != null)
                .Select(u => new JObject { ["userId"] = u.Id, ["nickname"] = u.Nickname, ["avatarUrl"] = u.ProfileImage }));
            peer.Send(Reply(replyType, m, null, new JObject
            {
                ["lobbyId"] = lobby.Id, ["lobby"] = LobbyJson(lobby), ["membersInfo"] = MembersInfo(lobby),
                ["invitedInfo"] = invitedInfo, ["matchInProgress"] = lobby.MatchInProgress,
                ["gameMode"] = lobby.GameMode, ["map"] = lobby.Map,
            }));
            ToLobby(lobby, new JObject
            {
                ["type"] = "lobby_member_joined", ["lobbyId"] = lobby.Id, ["userId"] = me.Id,
                ["nickname"] = lobby.Nicknames[me.Id], ["members"] = new JArray(lobby.Members),
                ["membersInfo"] = MembersInfo(lobby), ["gameMode"] = lobby.GameMode, ["map"] = lobby.Map,
            }, me.Id);
        }

        /// <summary>Takes the user out of its lobby; the leader's place passes on, the last one out ends it.</summary>
        private void LeaveLobby(User me)
        {
            Lobby lobby = _store.LobbyOf(me.Id);
            if (lobby == null)
                return;
            lobby.Members.Remove(me.Id);
            lobby.Nicknames.Remove(me.Id);
            if (lobby.Members.Count == 0)
            {
                _store.Lobbies.Remove(lobby.Id);
                foreach (int invited in lobby.Invited)
                    Push(invited, new JObject { ["type"] = "lobby_invite_cancelled", ["fromUserId"] = me.Id, ["lobbyId"] = lobby.Id });
                return;
            }
            ToLobby(lobby, new JObject
            {
                ["type"] = "lobby_member_left", ["lobbyId"] = lobby.Id, ["userId"] = me.Id,
                ["members"] = new JArray(lobby.Members),
            });
            if (lobby.LeaderId == me.Id)
            {
                lobby.LeaderId = lobby.Members[0];
                ToLobby(lobby, new JObject { ["type"] = "lobby_leader_changed", ["lobbyId"] = lobby.Id, ["newLeaderId"] = lobby.LeaderId });
            }
        }

        private void SendPendingInvites(SocketPeer peer, User user)
        {
            var invites = new JArray(_store.Lobbies.Values.Where(l => l.Invited.Contains(user.Id)).Select(InviteJson));
            if (invites.Count > 0)
                peer.Send(new JObject { ["type"] = "pending_lobby_invites", ["invites"] = invites });
        }

        private JObject InviteJson(Lobby lobby)
        {
            User leader = _store.UserOrNull(lobby.LeaderId) ?? new User();
            return new JObject
            {
                ["type"] = "lobby_invite", ["lobbyId"] = lobby.Id, ["fromUserId"] = lobby.LeaderId,
                ["fromNickname"] = leader.Nickname, ["fromAvatarUrl"] = leader.ProfileImage,
            };
        }

        private void ToLobby(Lobby lobby, JObject message, int exceptUserId = 0)
        {
            foreach (int member in lobby.Members.Where(id => id != exceptUserId))
                Push(member, message);
        }

        private static JObject LobbyJson(Lobby lobby)
        {
            return new JObject
            {
                ["lobbyId"] = lobby.Id, ["leaderId"] = lobby.LeaderId, ["type"] = lobby.Type,
                ["gameMode"] = lobby.GameMode, ["map"] = lobby.Map, ["members"] = new JArray(lobby.Members),
                ["matchInProgress"] = lobby.MatchInProgress,
            };
        }

        private JObject MembersInfo(Lobby lobby)
        {
            var info = new JObject();
            foreach (int id in lobby.Members)
            {
                User u = _store.UserOrNull(id) ?? new User { Id = id };
                info[id.ToString()] = new JObject
                {
                    ["nickname"] = lobby.Nicknames.TryGetValue(id, out string nick) ? nick : u.Nickname,
                    ["avatarUrl"] = u.ProfileImage,
                };
            }
            return info;
        }

        private static JObject LobbyError(string type, JObject m, string code, string message)
        {
            JObject reply = Reply(type, m, message);
            reply["code"] = code;
            reply["lobbyId"] = m["lobbyId"];
            return reply;
        }
    }
}
