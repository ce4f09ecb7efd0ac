// Stand-in of the game's servers: the in-memory store shared by the web backend, the sockets and the game server.
// Accounts, sessions, mails, bans and the members a test calls; the other parts are in Store*.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    public sealed partial class Store
    {
        /// <summary>Every server takes this lock while it reads or changes the store.</summary>
        public readonly object Sync = new object();

        /// <summary>Drives case drops and match maps; fixed seed so runs repeat.</summary>
        public Random Random = new Random(20240601);

        /// <summary>Base of the URLs of uploaded files (set by the host to its HTTP address).</summary>
        public string PublicBaseUrl = "http://127.0.0.1:5080";

        /// <summary>What /TS/version.json answers.</summary>
        public JObject VersionConfig = new JObject
        {
            ["latest"] = "1.0.0", ["allowed"] = new JArray(), ["outdated"] = new JArray(),
            ["maintenance"] = new JObject
            {
                ["enabled"] = false, ["header"] = "", ["message"] = "", ["footer"] = "", ["canPlay"] = true,
            },
        };

        /// <summary>Rewarded ads paid per user and Moscow day, and the gold each one pays.</summary>
        public int RewardedAdDailyLimit = 5, RewardedAdGold = 10;

        public readonly Dictionary<int, User> Users = new Dictionary<int, User>();
        public readonly Dictionary<string, int> Sessions = new Dictionary<string, int>();
        public readonly List<Mail> Outbox = new List<Mail>();
        public readonly List<PendingRegistration> Registrations = new List<PendingRegistration>();
        public readonly Dictionary<string, int> ExternalLoginCodes = new Dictionary<string, int>();
        public readonly Dictionary<string, (byte[] Data, string ContentType)> Files =
            new Dictionary<string, (byte[] Data, string ContentType)>();
        public readonly Dictionary<string, MediaChannel> MediaChannels = new Dictionary<string, MediaChannel>();

        private readonly Dictionary<string, string> _loginCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _resetCodes = new Dictionary<string, string>();
        private int _nextUserId = 1;
        private int _nextId = 1000;

        /// <summary>Sends a message to every social socket of a user (set by the social socket server).</summary>
        internal Action<int, JObject> PushSocial = (userId, message) => { };

        /// <summary>Sends a message to every donation socket of a user (set by the donation socket server).</summary>
        internal Action<int, JObject> PushDonation = (userId, message) => { };

        /// <summary>Sends a message to the user's game server client (set by the UDP game server).</summary>
        internal Action<int, JObject> PushGame = (userId, message) => { };

        /// <summary>Sends a message to every registered social socket.</summary>
        internal Action<JObject> BroadcastSocial = message => { };

        internal int NextId()
        {
            return ++_nextId;
        }

        // ----------------------------------------------------------------- members for tests

        /// <summary>Adds an account that can sign in with this e-mail (or nickname) and password.</summary>
        public User AddUser(string email, string password, string nickname, int adminLevel = 0)
        {
            lock (Sync)
            {
                var user = new User
                {
                    Id = _nextUserId++, Email = email ?? "", Password = password ?? "", Nickname = nickname ?? "",
                    AdminLevel = adminLevel,
                };
                Users[user.Id] = user;
                return user;
            }
        }

        public User GetUser(int userId)
        {
            lock (Sync)
                return Users.TryGetValue(userId, out var user) ? user : null;
        }

        public User FindUser(string emailOrNickname)
        {
            lock (Sync)
            {
                string key = (emailOrNickname ?? "").Trim();
                return Users.Values.FirstOrDefault(u => string.Equals(u.Email, key, StringComparison.OrdinalIgnoreCase))
                    ?? Users.Values.FirstOrDefault(u => string.Equals(u.Nickname, key, StringComparison.OrdinalIgnoreCase));
            }
        }

        public void SetAdminLevel(int userId, int level)
        {
            lock (Sync)
                RequireUser(userId).AdminLevel = level;
        }

        /// <summary>Opens a session as a sign-in would and returns its token.</summary>
        public string CreateSession(int userId)
        {
            lock (Sync)
            {
                RequireUser(userId);
                string token = Guid.NewGuid().ToString("N");
                Sessions[token] = userId;
                return token;
            }
        }

        public bool IsValidSession(int userId, string token)
        {
            lock (Sync)
                return !string.IsNullOrEmpty(token) && Sessions.TryGetValue(token, out int owner) && owner == userId;
        }

        /// <summary>The last mail sent to this address (code or link), or null.</summary>
        public Mail LastMailTo(string email)
        {
            lock (Sync)
                return Outbox.LastOrDefault(m => string.Equals(m.To, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Registers a code that vk_login.php accepts once for this user.</summary>
        public void AddExternalLoginCode(string code, int userId)
        {
            lock (Sync)
                ExternalLoginCodes[code] = userId;
        }

        /// <summary>state 1 = permanent, 2 = temporary for durationMinutes, 0 = lifted.</summary>
        public void SetBan(int userId, int state, string reason = "", int durationMinutes = 0)
        {
            lock (Sync)
            {
                var user = RequireUser(userId);
                user.BanState = state;
                user.BanReason = reason ?? "";
                user.BanDate = DateTime.UtcNow;
                user.BanDurationMinutes = durationMinutes;
                if (state != 0)
                    PushGame(userId, new JObject { ["type"] = "account_banned", ["reason"] = user.BanReason, ["ban_duration"] = durationMinutes });
            }
        }

        public void AddMediaChannel(string url, JObject info)
        {
            lock (Sync)
                MediaChannels[url] = new MediaChannel { Url = url, Info = info ?? new JObject() };
        }

        // ----------------------------------------------------------------- accounts

        internal User RequireUser(int userId)
        {
            if (!Users.TryGetValue(userId, out var user))
                throw new ArgumentException("No user " + userId);
            return user;
        }

        internal User UserOrNull(int userId)
        {
            return Users.TryGetValue(userId, out var user) ? user : null;
        }

        internal User UserOrNull(string userId)
        {
            return int.TryParse(userId, out int id) ? UserOrNull(id) : null;
        }

        /// <summary>The user a token belongs to when it is that user's; null otherwise.</summary>
        internal User Authorize(int userId, string token)
        {
            return IsValidSession(userId, token) ? UserOrNull(userId) : null;
        }

        internal User UserOfToken(string token)
        {
            return !string.IsNullOrEmpty(token) && Sessions.TryGetValue(token, out int id) ? UserOrNull(id) : null;
        }

        internal void EndSession(string token)
        {
            if (!string.IsNullOrEmpty(token))
                Sessions.Remove(token);
        }

        internal string NewCode()
        {
            return Random.Next(0, 1000000).ToString("D6");
        }

        internal void SendMail(string to, string kind, string code, string link)
        {
            Outbox.Add(new Mail { To = to, Kind = kind, Code = code, Link = link });
        }

        internal string IssueLoginCode(string email)
        {
            string code = NewCode();
            _loginCodes[email.ToLowerInvariant()] = code;
            SendMail(email, "login_code", code, null);
            return code;
        }

        internal bool TakeLoginCode(string email, string code)
        {
            string key = (email ?? "").ToLowerInvariant();
            if (!_loginCodes.TryGetValue(key, out string expected) || expected != code)
                return false;
            _loginCodes.Remove(key);
            return true;
        }

        internal string IssueResetCode(string email)
        {
            string code = NewCode();
            _resetCodes[email.ToLowerInvariant()] = code;
            SendMail(email, "password_reset", code, null);
            return code;
        }

        internal bool CheckResetCode(string email, string code, bool consume)
        {
            string key = (email ?? "").ToLowerInvariant();
            if (!_resetCodes.TryGetValue(key, out string expected) || expected != code)
                return false;
            if (consume)
                _resetCodes.Remove(key);
            return true;
        }

        internal bool NicknameTaken(string nickname, int exceptUserId = 0)
        {
            return Users.Values.Any(u => u.Id != exceptUserId && string.Equals(u.Nickname, nickname, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Current ban state; a temporary ban that ran out counts as none.</summary>
        internal int BanStateOf(User user)
        {
            if (user.BanState == 2 && user.BanDurationMinutes > 0
                && user.BanDate.AddMinutes(user.BanDurationMinutes) < DateTime.UtcNow)
            {
                return 0;
            }
            return user.BanState;
        }

        internal string StoreFile(string name, byte[] data, string contentType)
        {
            Files[name] = (data, contentType);
            return PublicBaseUrl + "/files/" + name;
        }

        // ----------------------------------------------------------------- JSON views

        internal JObject ProfileJson(User u)
        {
            Clan clan = ClanOf(u.Id);
            var weaponStats = new JArray();
            foreach (var pair in u.WeaponStats.OrderBy(p => p.Key))
                weaponStats.Add(new JObject { ["weaponId"] = pair.Key, ["kills"] = pair.Value[0], ["headshotKills"] = pair.Value[1] });
            return new JObject
            {
                ["id"] = u.Id, ["nickname"] = u.Nickname, ["profile_image"] = u.ProfileImage,
                ["avatar_version"] = u.AvatarVersion, ["level"] = u.Level, ["xp"] = u.Xp, ["kills"] = u.Kills,
                ["deaths"] = u.Deaths, ["shots"] = u.Shots, ["hits"] = u.Hits,
                ["accuracy"] = u.Shots > 0 ? Math.Round(100.0 * u.Hits / u.Shots, 2) : 0,
                ["headshotKills"] = u.HeadshotKills,
                ["headshotAccuracy"] = u.Kills > 0 ? Math.Round(100.0 * u.HeadshotKills / u.Kills, 2) : 0,
                ["assists"] = u.Assists, ["game_time_hours"] = Math.Round(u.GameTimeSeconds / 3600.0, 2),
                ["clan_id"] = clan?.Id ?? 0, ["clan_tag"] = clan?.Tag ?? "", ["clan_name"] = clan?.Name ?? "",
                ["clan_avatar_url"] = clan?.AvatarUrl ?? "", ["dev"] = u.AdminLevel.ToString(),
                ["is_media"] = u.IsMedia, ["media_channel_url"] = u.MediaChannelUrl, ["about_me"] = u.AboutMe,
                ["weaponStats"] = weaponStats,
            };
        }

        internal JObject BackgroundJson(User u)
        {
            return new JObject
            {
                ["fonOn"] = u.ProfileBgOn ? "1" : "0", ["fon_url"] = u.ProfileBgUrl,
                ["fonMINIOn"] = u.MiniBgOn ? "1" : "0", ["fonMINI_url"] = u.MiniBgUrl,
                ["profile_bg_version"] = u.ProfileBgVersion, ["mini_profile_bg_version"] = u.MiniBgVersion,
            };
        }

        /// <summary>A user as the friends list and the friend events show one.</summary>
        internal JObject FriendJson(User u)
        {
            return new JObject
            {
                ["id"] = u.Id, ["friendId"] = u.Id, ["nickname"] = u.Nickname, ["avatarUrl"] = u.ProfileImage,
                ["profile_image"] = u.ProfileImage, ["avatar_version"] = u.AvatarVersion,
                ["isDeveloper"] = u.AdminLevel >= 1, ["isMedia"] = u.IsMedia, ["mediaChannelUrl"] = u.MediaChannelUrl,
                ["miniProfileBackgroundUrl"] = u.MiniBgOn ? u.MiniBgUrl : "", ["fonMINIOn"] = u.MiniBgOn ? "1" : "0",
                ["fonMINI_url"] = u.MiniBgUrl,
            };
        }

        /// <summary>A user as search_user.php / get_user_info.php show one.</summary>
        internal JObject UserCardJson(User u)
        {
            return new JObject
            {
                ["id"] = u.Id.ToString(), ["nickname"] = u.Nickname, ["username"] = u.Nickname,
                ["profile_image"] = u.ProfileImage, ["avatar_url"] = u.ProfileImage,
                ["avatar_version"] = u.AvatarVersion, ["is_media"] = u.IsMedia,
                ["media_channel_url"] = u.MediaChannelUrl,
            };
        }
    }
}
