// Stand-in of the game's servers: the social part of the store (friends, clans, chats, lobbies).
// Both the web backend and the social socket change it through these methods; events go to the
// users' social sockets.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    public sealed partial class Store
    {
        /// <summary>Gold a clan costs its founder (ClanController says 500 G).</summary>
        public int ClanCreationCost = 500;

        /// <summary>Players the game server's casual matchmaking puts in one match.</summary>
        public int CasualMatchSize = 2;

        /// <summary>Game types the game server matches as ranked: each player confirms the found match first.</summary>
        public readonly HashSet<string> RankedGameTypes = new HashSet<string>();

        /// <summary>Rooms the game server always keeps open (as the dedicated room server does).</summary>
        public readonly List<JObject> PublicRooms = new List<JObject>
        {
            new JObject
            {
                ["roomName"] = "tdm_public_sand_yards", ["maxPlayers"] = 10,
                ["customProperties"] = new JObject { ["map"] = "Sand Yards", ["mapIndex"] = 1, ["mid"] = 1, ["gm"] = "TDM", ["tl"] = 0, ["sl"] = 0 },
            },
            new JObject
            {
                ["roomName"] = "bm_public_sand_yards_2", ["maxPlayers"] = 10,
                ["customProperties"] = new JObject
                {
                    ["map"] = "Sand Yards 2", ["mapIndex"] = 0, ["mid"] = 0, ["gm"] = "BM",
                    ["displayName"] = "Bomb Mode - Sand Yards 2", ["tl"] = 0, ["sl"] = 13,
                },
                ["lobbyProperties"] = new JArray("displayName", "tl", "sl"),
            },
        };

        public readonly List<FriendRequest> FriendRequests = new List<FriendRequest>();
        public readonly Dictionary<int, Clan> Clans = new Dictionary<int, Clan>();
        public readonly List<ClanApplication> ClanApplications = new List<ClanApplication>();
        public readonly List<ChatMessage> Chats = new List<ChatMessage>();
        public readonly Dictionary<string, Lobby> Lobbies = new Dictionary<string, Lobby>();

        // ----------------------------------------------------------------- friends

        public bool AreFriends(int a, int b)
        {
            lock (Sync)
                return Users.TryGetValue(a, out var user) && user.Friends.Contains(b);
        }

        internal FriendRequest PendingRequest(int from, int to)
        {
            return FriendRequests.FirstOrDefault(r => r.FromUserId == from && r.ToUserId == to);
        }

        /// <summary>Returns null on success, else the reason.</summary>
        internal string SendFriendRequest(User from, int toId)
        {
            User to = UserOrNull(toId);
            if (to == null)
                return "User not found";
            if (to.Id == from.Id)
                return "Cannot add yourself";
            if (from.Friends.Contains(to.Id))
                return "Already friends";
            if (PendingRequest(from.Id, to.Id) != null)
                return "Request already sent";
            if (PendingRequest(to.Id, from.Id) != null)
            {
                // The other side asked first: asking back accepts.
                RespondFriendRequest(from, to.Id, true);
                return null;
            }
            FriendRequests.Add(new FriendRequest { FromUserId = from.Id, ToUserId = to.Id });
            PushSocial(to.Id, new JObject
            {
                ["type"] = "friend_request_received", ["fromUserId"] = from.Id, ["nickname"] = from.Nickname,
                ["avatarUrl"] = from.ProfileImage, ["avatar_version"] = from.AvatarVersion,
            });
            return null;
        }

        /// <summary>me answers the request that fromId sent; returns null on success, else the reason.</summary>
        internal string RespondFriendRequest(User me, int fromId, bool accept)
        {
            FriendRequest request = PendingRequest(fromId, me.Id);
            User from = UserOrNull(fromId);
            if (request == null || from == null)
                return "No such friend request";
            FriendRequests.Remove(request);
            if (!accept)
            {
                PushSocial(fromId, new JObject { ["type"] = "friend_request_declined", ["fromUserId"] = me.Id });
                return null;
            }
            me.Friends.Add(fromId);
            from.Friends.Add(me.Id);
            JObject toFrom = FriendJson(me);
            toFrom["type"] = "friend_added";
            PushSocial(fromId, toFrom);
            JObject toMe = FriendJson(from);
            toMe["type"] = "friend_added";
            PushSocial(me.Id, toMe);
            return null;
        }

        /// <summary>Withdraws my request to other, or declines other's request to me.</summary>
        internal bool CancelFriendRequest(User me, int otherId)
        {
            FriendRequest mine = PendingRequest(me.Id, otherId);
            if (mine != null)
            {
                FriendRequests.Remove(mine);
                PushSocial(otherId, new JObject { ["type"] = "friend_request_cancelled", ["fromUserId"] = me.Id });
                return true;
            }
            return RespondFriendRequest(me, otherId, false) == null;
        }

        internal bool RemoveFriend(User me, int otherId)
        {
            User other = UserOrNull(otherId);
            if (other == null || !me.Friends.Remove(otherId))
                return false;
            other.Friends.Remove(me.Id);
            PushSocial(otherId, new JObject { ["type"] = "friend_removed", ["friendId"] = me.Id });
            return true;
        }

        internal JObject FriendRequestJson(User u)
        {
            return new JObject
            {
                ["id"] = u.Id, ["nickname"] = u.Nickname, ["profile_image"] = u.ProfileImage,
                ["avatar_version"] = u.AvatarVersion, ["is_media"] = u.IsMedia,
                ["media_channel_url"] = u.MediaChannelUrl,
            };
        }

        // ----------------------------------------------------------------- clans

        internal Clan ClanOf(int userId)
        {
            return Clans.Values.FirstOrDefault(c => c.Members.Any(m => m.UserId == userId));
        }

        internal ClanMember MemberOf(Clan clan, int userId)
        {
            return clan?.Members.FirstOrDefault(m => m.UserId == userId);
        }

        internal Clan ClanById(string id)
        {
            return int.TryParse(id, out int clanId) && Clans.TryGetValue(clanId, out var clan) ? clan : null;
        }

        internal static bool IsClanManager(ClanMember member)
        {
            return member != null && (member.Role == "admin" || member.Role == "officer");
        }

        /// <summary>Returns null on success, else the message ClanController knows.</summary>
        internal string CreateClan(User founder, string name, string tag, out Clan clan)
        {
            clan = null;
            name = (name ?? "").Trim();
            tag = (tag ?? "").Trim();
            if (name.Length == 0 || tag.Length == 0)
                return "Clan name and tag are required";
            if (ClanOf(founder.Id) != null)
                return "You are already in a clan";
            if (Clans.Values.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                return "Clan name already exists";
            if (Clans.Values.Any(c => string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase)))
                return "Clan tag already exists";
            if (founder.Gold < ClanCreationCost)
                return "Insufficient gold";
            founder.Gold -= ClanCreationCost;
            clan = new Clan { Id = NextId(), OwnerId = founder.Id, Name = name, Tag = tag };
            clan.Members.Add(new ClanMember { UserId = founder.Id, Role = "admin" });
            Clans[clan.Id] = clan;
            ClanApplications.RemoveAll(a => a.UserId == founder.Id);
            return null;
        }

        internal JObject ClanJson(Clan c, int forUserId = 0)
        {
            var json = new JObject
            {
                ["id"] = c.Id.ToString(), ["clan_id"] = c.Id.ToString(), ["owner_id"] = c.OwnerId.ToString(),
                ["clan_tag"] = c.Tag, ["clan_name"] = c.Name, ["avatar_url"] = c.AvatarUrl,
                ["created_at"] = c.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), ["type"] = c.Type,
                ["members_count"] = c.Members.Count,
            };
            ClanMember member = MemberOf(c, forUserId);
            if (member != null)
                json["role"] = member.Role;
            return json;
        }

        internal JObject ClanMemberJson(ClanMember m)
        {
            User u = UserOrNull(m.UserId) ?? new User { Id = m.UserId };
            return new JObject
            {
                ["user_id"] = u.Id.ToString(), ["role"] = m.Role, ["username"] = u.Nickname,
                ["nickname"] = u.Nickname, ["avatar_url"] = u.ProfileImage, ["is_media"] = u.IsMedia,
                ["media_channel_url"] = u.MediaChannelUrl, ["fonMINIOn"] = u.MiniBgOn ? "1" : "0",
                ["fonMINI"] = u.MiniBgUrl, ["joined_at"] = m.JoinedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                ["join_date"] = m.JoinedAt.ToString("yyyy-MM-dd HH:mm:ss"), ["status"] = u.Status,
            };
        }

        /// <summary>Open clans take the player at once, "application" clans queue an application.</summary>
        internal string ApplyToClan(User user, Clan clan, out string action)
        {
            action = null;
            if (clan == null)
                return "Clan not found";
            if (ClanOf(user.Id) != null)
                return "You are already in a clan";
            if (clan.Type == "closed")
                return "Clan is closed";
            if (clan.Type == "open")
            {
                clan.Members.Add(new ClanMember { UserId = user.Id });
                ClanApplications.RemoveAll(a => a.UserId == user.Id);
                action = "joined";
                return null;
            }
            if (ClanApplications.Any(a => a.UserId == user.Id && a.ClanId == clan.Id && a.Status == "pending"))
                return "Application already sent";
            ClanApplications.Add(new ClanApplication { Id = NextId(), ClanId = clan.Id, UserId = user.Id });
            action = "applied";
            foreach (ClanMember manager in clan.Members.Where(IsClanManager))
                PushSocial(manager.UserId, new JObject { ["type"] = "clan_application_received", ["clanId"] = clan.Id.ToString(), ["userId"] = user.Id });
            return null;
        }

        internal string ProcessClanApplication(int applicationId, string action)
        {
            ClanApplication app = ClanApplications.FirstOrDefault(a => a.Id == applicationId && a.Status == "pending");
            if (app == null || !Clans.TryGetValue(app.ClanId, out var clan))
                return "Application not found";
            if (action == "accept")
            {
                if (ClanOf(app.UserId) != null)
                {
                    app.Status = "rejected";
                    return "Player is already in a clan";
                }
                clan.Members.Add(new ClanMember { UserId = app.UserId });
                app.Status = "accepted";
                ClanApplications.RemoveAll(a => a.UserId == app.UserId && a.Status == "pending");
                return null;
            }
            if (action == "reject")
            {
                app.Status = "rejected";
                return null;
            }
            return "Unknown action";
        }

        /// <summary>Takes a member out; the last one out ends the clan, a leaving owner hands it on.</summary>
        internal void RemoveClanMember(Clan clan, int userId)
        {
            clan.Members.RemoveAll(m => m.UserId == userId);
            if (clan.Members.Count == 0)
            {
                Clans.Remove(clan.Id);
                ClanApplications.RemoveAll(a => a.ClanId == clan.Id);
                return;
            }
            if (clan.OwnerId == userId)
            {
                ClanMember heir = clan.Members.FirstOrDefault(m => m.Role == "admin")
                    ?? clan.Members.FirstOrDefault(m => m.Role == "officer")
                    ?? clan.Members[0];
                heir.Role = "admin";
                clan.OwnerId = heir.UserId;
            }
        }

        /// <summary>Shared by update_clan_status.php and the clan_change_type message.</summary>
        internal string SetClanType(User caller, Clan clan, string type)
        {
            if (clan == null)
                return "Clan not found";
            if (caller == null || !IsClanManager(MemberOf(clan, caller.Id)))
                return "No rights";
            if (type != "open" && type != "closed" && type != "application")
                return "Unknown clan type";
            clan.Type = type;
            return null;
        }

        // ----------------------------------------------------------------- chats

        internal void PostPrivateMessage(User from, User to, string content)
        {
            var message = new ChatMessage { FromUserId = from.Id, ToUserId = to.Id, Content = content };
            Chats.Add(message);
            var json = new JObject
            {
                ["type"] = "chat_private_message", ["fromUserId"] = from.Id, ["toUserId"] = to.Id,
                ["content"] = content, ["nickname"] = from.Nickname, ["profile_image"] = from.ProfileImage,
                ["createdAt"] = message.CreatedAt.ToString("o"),
            };
            PushSocial(to.Id, json);
            PushSocial(from.Id, json);
        }

        internal string PostClanMessage(User from, Clan clan, string content)
        {
            if (clan == null || MemberOf(clan, from.Id) == null)
                return "Not a member of this clan";
            var message = new ChatMessage { FromUserId = from.Id, ClanId = clan.Id, Content = content };
            Chats.Add(message);
            JObject json = ClanMessageJson(message);
            json["type"] = "chat_clan_message";
            json["clanId"] = clan.Id.ToString();
            json["userId"] = from.Id;
            json["createdAt"] = message.CreatedAt.ToString("o");
            foreach (ClanMember member in clan.Members)
                PushSocial(member.UserId, json);
            return null;
        }

        internal string PostGlobalMessage(User from, string content)
        {
            if (from.ChatMuted || BanStateOf(from) != 0)
                return "You cannot write to the global chat";
            var message = new ChatMessage { FromUserId = from.Id, Content = content };
            Chats.Add(message);
            JObject json = GlobalMessageJson(message);
            json["type"] = "chat_global_message";
            json["userId"] = from.Id;
            json["createdAt"] = message.CreatedAt.ToString("o");
            BroadcastSocial(json);
            return null;
        }

        internal IEnumerable<ChatMessage> PrivateChat(int a, int b)
        {
            return Chats.Where(m => m.ClanId == 0
                && ((m.FromUserId == a && m.ToUserId == b) || (m.FromUserId == b && m.ToUserId == a)));
        }

        internal JObject ClanMessageJson(ChatMessage m)
        {
            User u = UserOrNull(m.FromUserId) ?? new User();
            return new JObject
            {
                ["user_id"] = m.FromUserId.ToString(), ["nickname"] = u.Nickname, ["content"] = m.Content,
                ["created_at"] = m.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), ["profile_image"] = u.ProfileImage,
            };
        }

        internal JObject GlobalMessageJson(ChatMessage m)
        {
            User u = UserOrNull(m.FromUserId) ?? new User();
            return new JObject
            {
                ["user_id"] = m.FromUserId, ["nickname"] = u.Nickname, ["content"] = m.Content,
                ["created_at"] = m.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), ["profile_image"] = u.ProfileImage,
                ["clan_tag"] = ClanOf(u.Id)?.Tag ?? "",
            };
        }

        /// <summary>The newest `limit` after skipping `offset` newest, oldest first; hasMore if older ones remain.</summary>
        internal static List<T> Page<T>(IList<T> chronological, int offset, int limit, out bool hasMore)
        {
            offset = Math.Max(0, offset);
            limit = limit <= 0 ? 20 : limit;
            int end = Math.Max(0, chronological.Count - offset);
            int start = Math.Max(0, end - limit);
            hasMore = start > 0;
            return chronological.Skip(start).Take(end - start).ToList();
        }

        // ----------------------------------------------------------------- match rooms and game time

        /// <summary>
        /// photon_room_join / photon_room_leave / abandon_match / update_game_time, sent on the
        /// social socket or the game server: a non-casual match room is kept for reconnecting.
        /// Returns false for any other type.
        /// </summary>
        internal bool NoteMatchMessage(User user, string type, JObject m)
        {
            switch (type)
            {
                case "photon_room_join":
                    if (m["mmCasual"]?.Value<bool>() == false && !string.IsNullOrEmpty(m["matchId"]?.ToString()))
                        user.ActiveMatchRoom = m["roomName"]?.ToString() ?? "";
                    return true;
                case "photon_room_leave":
                    if (user.ActiveMatchRoom == (m["roomName"]?.ToString() ?? ""))
                        user.ActiveMatchRoom = "";
                    return true;
                case "abandon_match":
                    user.ActiveMatchRoom = "";
                    return true;
                case "update_game_time":
                    user.GameTimeSeconds = Math.Max(0, m["timeSeconds"]?.Value<double>() ?? user.GameTimeSeconds);
                    return true;
                case "query_active_match":
                    PushSocial(user.Id, new JObject { ["type"] = "active_match_room", ["roomName"] = user.ActiveMatchRoom });
                    return true;
            }
            return false;
        }

        // ----------------------------------------------------------------- lobbies

        internal Lobby LobbyOf(int userId)
        {
            return Lobbies.Values.FirstOrDefault(l => l.Members.Contains(userId));
        }
    }
}
