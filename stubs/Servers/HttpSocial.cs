// Stand-in of the game's servers: web backend scripts and routes for chats, clans and friends
// (/TS/*.php of the chats and clans, /api/friends..., /api/clans...).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class HttpBackend
    {
        private void RegisterSocialScripts()
        {
            _php["get_chats.php"] = GetChats;
            _php["get_messages.php"] = GetMessages;
            _php["get_clan_messages.php"] = GetClanMessages;
            _php["get_global_messages.php"] = r =>
            {
                var page = Store.Page(_store.Chats.Where(m => m.ClanId == 0 && m.ToUserId == 0).ToList(), r.Int("offset"), r.Int("limit", 20), out bool more);
                return HttpReply.Json(new JObject { ["messages"] = new JArray(page.Select(_store.GlobalMessageJson)), ["hasMore"] = more });
            };
            _php["can_send_global_message.php"] = r =>
            {
                User user = UserParam(r, "user_id", "userId");
                return HttpReply.Json(new JObject { ["canSend"] = user != null && !user.ChatMuted && _store.BanStateOf(user) == 0 });
            };
            _php["apply_to_clan.php"] = ApplyToClan;
            _php["send_clan_application.php"] = ApplyToClan;
            _php["check_role_in_clan.php"] = r => HttpReply.Json(new JObject
            {
                ["role"] = _store.MemberOf(_store.ClanOf(r.Int("userId")), r.Int("userId"))?.Role ?? "",
            });
            _php["load_clan_applications.php"] = LoadApplications;
            _php["process_clan_application.php"] = r => StatusReply(_store.ProcessClanApplication(r.Int("applicationId"), r["action"]), "Done");
            _php["kick_member_clan.php"] = KickMember;
            _php["transfer_admin_role.php"] = TransferAdmin;
            _php["change_member_role.php"] = ChangeRole;
            _php["update_clan_details.php"] = UpdateClanDetails;
            _php["update_clan_avatar.php"] = UpdateClanAvatar;
            _php["leave_clan.php"] = LeaveClan;
            _php["update_clan_status.php"] = r => StatusReply(
                _store.SetClanType(_store.UserOfToken(r["token"]), _store.ClanById(r.Any("clan_id", "clanId")), r["status"]), "Type changed");
            _php["get_user_clan.php"] = GetUserClan;
        }

        private static HttpReply StatusReply(string error, string done)
        {
            return HttpReply.Json(Status(error == null ? "success" : "error", error ?? done));
        }

        // ----------------------------------------------------------------- chats

        private HttpReply GetChats(HttpRequestData r)
        {
            User user = FormUser(r);
            if (user == null)
                return Unauthorized();
            var cards = new JArray();
            var peers = _store.Chats.Where(m => m.ClanId == 0 && m.ToUserId != 0 && (m.FromUserId == user.Id || m.ToUserId == user.Id))
                .GroupBy(m => m.FromUserId == user.Id ? m.ToUserId : m.FromUserId)
                .OrderByDescending(g => g.Max(m => m.CreatedAt));
            foreach (var peer in peers)
            {
                User other = _store.UserOrNull(peer.Key);
                if (other == null)
                    continue;
                cards.Add(new JObject
                {
                    ["playerId"] = other.Id, ["nickname"] = other.Nickname,
                    ["lastMessage"] = peer.OrderBy(m => m.CreatedAt).Last().Content,
                    ["avatarUrl"] = other.ProfileImage, ["clan_tag"] = _store.ClanOf(other.Id)?.Tag ?? "",
                    ["is_media"] = other.IsMedia, ["media_channel_url"] = other.MediaChannelUrl,
                });
            }
            return HttpReply.Json(new JObject { ["playerCards"] = cards });
        }

        private HttpReply GetMessages(HttpRequestData r)
        {
            int me = r.Int("userId");
            int peer = r.Int("chatUserId");
            var page = Store.Page(_store.PrivateChat(me, peer).ToList(), r.Int("offset"), r.Int("limit", 10), out bool hasMore);
            var messages = new JArray(page.Select(m => new JObject
            {
                ["sender_id"] = m.FromUserId, ["receiver_id"] = m.ToUserId, ["content"] = m.Content,
                ["date"] = m.CreatedAt.ToString("o"),
            }));
            return HttpReply.Json(new JObject { ["messages"] = messages, ["hasMore"] = hasMore });
        }

        private HttpReply GetClanMessages(HttpRequestData r)
        {
            Clan clan = _store.ClanById(r["clan_id"]);
            if (clan == null)
                return HttpReply.Json(new JObject { ["messages"] = new JArray(), ["hasMore"] = false });
            var page = Store.Page(_store.Chats.Where(m => m.ClanId == clan.Id).ToList(), r.Int("offset"), r.Int("limit", 20), out bool hasMore);
            return HttpReply.Json(new JObject { ["messages"] = new JArray(page.Select(_store.ClanMessageJson)), ["hasMore"] = hasMore });
        }

        // ----------------------------------------------------------------- clans

        private HttpReply ApplyToClan(HttpRequestData r)
        {
            User user = UserParam(r, "userId", "user_id");
            if (user == null)
                return HttpReply.Json(Status("error", "User not found"));
            if (r["token"].Length > 0 && _store.Authorize(user.Id, r["token"]) == null)
                return HttpReply.Json(Status("error", "Invalid session"));
            string error = _store.ApplyToClan(user, _store.ClanById(r.Any("clanId", "clan_id")), out string action);
            var reply = Status(error == null ? "success" : "error", error ?? (action == "joined" ? "Joined the clan" : "Application sent"));
            reply["action"] = action;
            return HttpReply.Json(reply);
        }

        private HttpReply LoadApplications(HttpRequestData r)
        {
            Clan clan = _store.ClanById(r.Any("clanId", "clan_id"));
            var list = new JArray();
            foreach (ClanApplication app in _store.ClanApplications.Where(a => clan != null && a.ClanId == clan.Id && a.Status == "pending"))
            {
                User u = _store.UserOrNull(app.UserId) ?? new User { Id = app.UserId };
                list.Add(new JObject
                {
                    ["id"] = app.Id, ["userId"] = u.Id, ["username"] = u.Nickname, ["clanId"] = app.ClanId.ToString(),
                    ["clan_Id"] = app.ClanId.ToString(), ["status"] = app.Status, ["avatarUrl"] = u.ProfileImage,
                    ["miniProfileBackgroundUrl"] = u.MiniBgOn ? u.MiniBgUrl : "", ["is_media"] = u.IsMedia,
                    ["media_channel_url"] = u.MediaChannelUrl,
                });
            }
            return HttpReply.Json(new JObject { ["applications"] = list });
        }

        private HttpReply KickMember(HttpRequestData r)
        {
            Clan clan = _store.ClanById(r["clanId"]);
            int userId = r.Int("userId");
            if (clan == null || _store.MemberOf(clan, userId) == null)
                return HttpReply.Error(404, "Member not found");
            if (clan.OwnerId == userId)
                return HttpReply.Error(403, "The owner cannot be kicked");
            _store.RemoveClanMember(clan, userId);
            return HttpReply.Ok("Member kicked");
        }

        private HttpReply TransferAdmin(HttpRequestData r)
        {
            Clan clan = _store.ClanById(r["clan_id"]);
            ClanMember current = _store.MemberOf(clan, r.Int("current_admin_id"));
            ClanMember next = _store.MemberOf(clan, r.Int("new_admin_id"));
            if (current == null || next == null || current.Role != "admin")
                return HttpReply.Error(403, "Only the admin can hand over the clan");
            current.Role = "officer";
            next.Role = "admin";
            clan.OwnerId = next.UserId;
            return HttpReply.Ok("Admin transferred");
        }

        private HttpReply ChangeRole(HttpRequestData r)
        {
            Clan clan = _store.ClanById(r["clanId"]);
            ClanMember member = _store.MemberOf(clan, r.Int("userId"));
            string role = r["newRole"].ToLowerInvariant();
            if (member == null)
                return HttpReply.Error(404, "Member not found");
            if (role != "member" && role != "officer" && role != "admin")
                return HttpReply.Error(400, "Unknown role");
            member.Role = role;
            return HttpReply.Ok("Role changed");
        }

        private HttpReply UpdateClanDetails(HttpRequestData r)
        {
            Clan clan = _store.ClanById(r["clan_id"]);
            if (!Store.IsClanManager(_store.MemberOf(clan, r.Int("user_id"))))
                return HttpReply.Json(Status("error", "No rights"));
            string name = r["clan_name"].Trim();
            string tag = r["clan_tag"].Trim();
            if (_store.Clans.Values.Any(c => c != clan && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                return HttpReply.Json(Status("error", "Clan name already exists"));
            if (_store.Clans.Values.Any(c => c != clan && string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase)))
                return HttpReply.Json(Status("error", "Clan tag already exists"));
            if (name.Length > 0)
                clan.Name = name;
            if (tag.Length > 0)
                clan.Tag = tag;
            return HttpReply.Json(Status("success", "Clan updated"));
        }

        private HttpReply UpdateClanAvatar(HttpRequestData r)
        {
            Clan clan = _store.ClanById(r["clan_id"]);
            if (clan == null || !r.Files.TryGetValue("file", out byte[] data) || data.Length == 0)
                return HttpReply.Json(Status("error", "Clan or image missing"));
            clan.AvatarUrl = _store.StoreFile("clan_" + clan.Id + "_" + _store.NextId() + ".png", data, "image/png");
            var reply = Status("success", "Avatar updated");
            reply["avatar_url"] = clan.AvatarUrl;
            return HttpReply.Json(reply);
        }

        private HttpReply LeaveClan(HttpRequestData r)
        {
            int userId = r.Int("userId");
            Clan clan = _store.ClanOf(userId);
            if (clan == null)
                return HttpReply.Json(Status("error", "Not in a clan"));
            _store.RemoveClanMember(clan, userId);
            return HttpReply.Json(Status("success", "Left the clan"));
        }

        private HttpReply GetUserClan(HttpRequestData r)
        {
            User user = UserParam(r, "userId", "user_id");
            Clan clan = user == null ? null : _store.ClanOf(user.Id);
            if (clan == null)
                return HttpReply.Json(Status("error", "Not in a clan"));
            return HttpReply.Json(new JObject { ["status"] = "success", ["clan"] = _store.ClanJson(clan, user.Id) });
        }

        private HttpReply ClansApi(HttpRequestData r, string[] p)
        {
            if (p.Length == 2)
            {
                string search = r["search"].Trim();
                var clans = _store.Clans.Values
                    .Where(c => search.Length == 0
                        || c.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                        || c.Tag.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(c => c.Id)
                    .Select(c => _store.ClanJson(c));
                return HttpReply.Json(new JObject { ["status"] = "success", ["clans"] = new JArray(clans) });
            }
            if (p.Length == 3 && p[2] == "membership")
            {
                int userId = r.Int("userId");
                Clan clan = _store.ClanOf(userId);
                return HttpReply.Json(new JObject
                {
                    ["inClan"] = clan != null, ["clan"] = clan == null ? null : _store.ClanJson(clan, userId),
                });
            }
            if (p.Length == 4 && p[3] == "members")
            {
                Clan clan = _store.ClanById(p[2]);
                if (clan == null)
                    return HttpReply.Error(404, "Clan not found");
                int offset = Math.Max(0, r.Int("offset"));
                int limit = r.Int("limit", clan.Members.Count);
                var members = clan.Members.Skip(offset).Take(limit).Select(_store.ClanMemberJson);
                return HttpReply.Json(new JObject
                {
                    ["status"] = "success", ["members"] = new JArray(members),
                    ["hasMore"] = offset + limit < clan.Members.Count,
                });
            }
            return null;
        }

        // ----------------------------------------------------------------- friends

        private HttpReply FriendsApi(HttpRequestData r, string[] p)
        {
            User me = ApiUser(r);
            if (me == null)
                return Unauthorized();
            if (p.Length == 2 && r.Method == "GET")
            {
                var friends = me.Friends.Select(_store.UserOrNull).Where(u => u != null).OrderBy(u => u.Id).Select(_store.FriendJson);
                return HttpReply.Json(new JObject { ["friends"] = new JArray(friends) });
            }
            if (p.Length == 2 && r.Method == "DELETE")
            {
                return _store.RemoveFriend(me, r.Int("friendId"))
                    ? HttpReply.Ok("Friend removed")
                    : HttpReply.Error(404, "Not friends");
            }
            if (p.Length == 3 && p[2] == "requests")
            {
                if (r.Method == "POST")
                {
                    string error = _store.SendFriendRequest(me, r.Int("friendId"));
                    if (error != null)
                        return HttpReply.Json(new JObject { ["status"] = "error", ["error"] = error, ["message"] = error });
                    return HttpReply.Json(new JObject { ["status"] = "success", ["success"] = "Friend request sent" });
                }
                if (r.Method == "DELETE")
                {
                    return _store.CancelFriendRequest(me, r.Int("friendId"))
                        ? HttpReply.Ok("Request removed")
                        : HttpReply.Error(404, "No such friend request");
                }
                bool incoming = r["direction"] != "outgoing";
                var users = _store.FriendRequests
                    .Where(q => incoming ? q.ToUserId == me.Id : q.FromUserId == me.Id)
                    .Select(q => _store.UserOrNull(incoming ? q.FromUserId : q.ToUserId))
                    .Where(u => u != null)
                    .Select(_store.FriendRequestJson)
                    .ToList();
                return HttpReply.Json(new JObject { ["count"] = users.Count, ["requests"] = new JArray(users) });
            }
            if (p.Length == 4 && p[2] == "requests" && p[3] == "respond" && r.Method == "POST")
            {
                string status = r["status"];
                string error = _store.RespondFriendRequest(me, r.Int("friendId"), status == "accepted");
                return error == null ? HttpReply.Ok(status) : HttpReply.Error(404, error);
            }
            return null;
        }
    }
}
