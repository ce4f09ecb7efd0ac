// Stand-in of the game's servers: web backend scripts for accounts and profiles (sign-in, registration,
// sessions, bans, profile, avatar, level, stats, MMR, backgrounds, game time, promo codes, gold).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class HttpBackend
    {
        private void RegisterAccountScripts()
        {
            _php["login.php"] = Login;
            _php["login_code_request.php"] = r => MailCode(r, false);
            _php["login_code_verify.php"] = r => CodeLogin(r, false);
            _php["forgot_password_request.php"] = r => MailCode(r, true);
            _php["forgot_password_verify.php"] = r => HttpReply.Json(_store.CheckResetCode(r["email"].Trim(), r["code"].Trim(), false)
                ? Status("ok", "") : Status("error", "Invalid code"));
            _php["forgot_password_reset.php"] = r => CodeLogin(r, true);
            _php["register_code_request.php"] = RegisterCodeRequest;
            _php["register_auto_login.php"] = RegisterAutoLogin;
            _php["register.php"] = RegisterLegacy;
            _php["vk_login.php"] = VkLogin;
            _php["validate_session.php"] = r => HttpReply.Text(_store.Authorize(r.Int("user_id"), r["token"]) != null ? "valid" : "Session expired");
            _php["logout.php"] = Logout;
            _php["check_ban.php"] = CheckBan;
            _php["set_profile_image.php"] = SetProfileImage;
            _php["save_about_me.php"] = r => Signed(r, u => u.AboutMe = r["aboutMe"]);
            _php["save_nickname.php"] = SaveNickname;
            _php["save_player_level.php"] = r => Signed(r, u => (u.Level, u.Xp) = (Math.Max(1, r.Int("level", u.Level)), Math.Max(0, r.Int("xp", u.Xp))));
            _php["get_player_level.php"] = r => Found(r, u => new JObject { ["level"] = u.Level, ["xp"] = u.Xp });
            _php["get_player_stats.php"] = r => Found(r, PlayerStats);
            _php["get_mm_mmr.php"] = r => Found(r, u => MmrJson(u.MmMmr));
            _php["get_duo_mmr.php"] = r => Found(r, u => MmrJson(u.DuoMmr));
            _php["search_user.php"] = r => Found(r, _store.UserCardJson);
            _php["get_user_info.php"] = r => Found(r, u => new JObject { ["status"] = "success", ["user"] = _store.UserCardJson(u) });
            _php["get_avatar_map.php"] = r => Found(r, AvatarMap);
            _php["player_left_room.php"] = PlayerLeftRoom;
            _php["loading_minifon_clan_player.php"] = r => Found(r, u => new JObject
            {
                ["status"] = "success", ["fonMINIOn"] = u.MiniBgOn ? "1" : "0", ["fonMINI_url"] = u.MiniBgUrl,
            });
            _php["get_media_channel.php"] = MediaChannel;
            _php["save_game_time.php"] = r => Found(r, u => new JObject
            {
                ["status"] = "success", ["totalSeconds"] = Math.Round(u.GameTimeSeconds, 1), ["timeHours"] = Math.Round(u.GameTimeSeconds / 3600.0, 4),
            });
            _php["activate_promo_code.php"] = ActivatePromoCode;
            _php["spend_gold.php"] = SpendGold;
            _php["rewarded_ad_status.php"] = r => RewardedAd(r, false);
            _php["rewarded_ad_claim.php"] = r => RewardedAd(r, true);
        }

        private static JObject Status(string status, string message)
        {
            return new JObject { ["status"] = status, ["message"] = message };
        }

        /// <summary>The user named by userId / user_id / playerId, else an error body.</summary>
        private HttpReply Found(HttpRequestData r, Func<User, JObject> answer)
        {
            User user = UserParam(r, "userId", "user_id", "playerId");
            return user == null ? HttpReply.Json(new JObject { ["status"] = "error", ["error"] = "User not found", ["message"] = "User not found" }, 404)
                : HttpReply.Json(answer(user));
        }

        /// <summary>A change made by the signed-in user (userId and token in the form).</summary>
        private HttpReply Signed(HttpRequestData r, Action<User> change)
        {
            User user = FormUser(r);
            if (user == null)
                return Unauthorized();
            change(user);
            return HttpReply.Ok();
        }

        private string LoginSuccess(User user)
        {
            return "Login successful:" + user.Id + ":" + _store.CreateSession(user.Id);
        }

        private HttpReply Login(HttpRequestData r)
        {
            string identifier = r.Any("identifier", "email").Trim();
            if (identifier.Length == 0 || r["password"].Length == 0)
                return HttpReply.Text("Missing credentials");
            User user = _store.FindUser(identifier);
            if (user == null)
                return HttpReply.Text(identifier.Contains("@") ? "No user found" : "Not an email");
            return HttpReply.Text(user.Password == r["password"] ? LoginSuccess(user) : "Invalid password");
        }

        /// <summary>login_code_request.php / forgot_password_request.php: the code goes to the Outbox.</summary>
        private HttpReply MailCode(HttpRequestData r, bool reset)
        {
            string email = r["email"].Trim();
            User user = _store.FindUser(email);
            if (user == null || !string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
                return HttpReply.Json(Status("error", "No user found"));
            if (reset)
                _store.IssueResetCode(user.Email);
            else
                _store.IssueLoginCode(user.Email);
            return HttpReply.Json(Status("ok", "Code sent"));
        }

        /// <summary>login_code_verify.php / forgot_password_reset.php: the mailed code signs in (and sets the password).</summary>
        private HttpReply CodeLogin(HttpRequestData r, bool reset)
        {
            User user = _store.FindUser(r["email"]);
            string code = r["code"].Trim();
            if (reset && r["new_password"].Length < 6)
                return HttpReply.Json(Status("error", "Password too short"));
            if (user == null || !(reset ? _store.CheckResetCode(user.Email, code, true) : _store.TakeLoginCode(user.Email, code)))
                return HttpReply.Json(Status("error", "Invalid code"));
            if (reset)
                user.Password = r["new_password"];
            return HttpReply.Json(new JObject
            {
                ["status"] = "ok", ["user_id"] = user.Id, ["token"] = _store.CreateSession(user.Id), ["nickname"] = user.Nickname, ["message"] = "",
            });
        }

        private bool EmailTaken(string email)
        {
            return _store.Users.Values.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        private HttpReply RegisterCodeRequest(HttpRequestData r)
        {
            string nickname = r["nickname"].Trim();
            string email = r["email"].Trim();
            if (nickname.Length == 0 || !email.Contains("@") || r["password"].Length < 6)
                return HttpReply.Json(Status("error", "Nickname, e-mail and a password of 6+ characters are required"));
            if (EmailTaken(email) || _store.NicknameTaken(nickname))
                return HttpReply.Json(Status("error", EmailTaken(email) ? "User with this email already exists." : "Nickname is taken"));
            _store.Registrations.RemoveAll(p => string.Equals(p.Email, email, StringComparison.OrdinalIgnoreCase));
            var pending = new PendingRegistration { Token = Guid.NewGuid().ToString("N"), Email = email, Password = r["password"], Nickname = nickname };
            _store.Registrations.Add(pending);
            _store.SendMail(email, "register_link", null, "tacticalshooter://auth/register?lt=" + pending.Token);
            return HttpReply.Json(Status("ok", "Link sent"));
        }

        /// <summary>The e-mailed link: creates the account (once) and signs it in.</summary>
        private HttpReply RegisterAutoLogin(HttpRequestData r)
        {
            PendingRegistration pending = _store.Registrations.FirstOrDefault(p => p.Token == r["lt"]);
            if (pending == null)
                return HttpReply.Text("Invalid or used link");
            _store.Registrations.Remove(pending);
            if (EmailTaken(pending.Email))
                return HttpReply.Text("User with this email already exists.");
            return HttpReply.Text(LoginSuccess(_store.AddUser(pending.Email, pending.Password, pending.Nickname)));
        }

        private HttpReply RegisterLegacy(HttpRequestData r)
        {
            string email = r["email"].Trim();
            if (!email.Contains("@") || r["password"].Length == 0 || r["nickname"].Trim().Length == 0)
                return HttpReply.Text("Missing fields.");
            if (EmailTaken(email))
                return HttpReply.Text("User with this email already exists.");
            _store.AddUser(email, r["password"], r["nickname"].Trim()).Phone = r["phone"];
            return HttpReply.Text("Registration successful.");
        }

        /// <summary>The VK code stands for the VK sign-in: a test registers it with Store.AddExternalLoginCode.</summary>
        private HttpReply VkLogin(HttpRequestData r)
        {
            string code = r["code"];
            if (code.Length == 0 || !_store.ExternalLoginCodes.TryGetValue(code, out int userId))
                return HttpReply.Text("Invalid authorization code");
            _store.ExternalLoginCodes.Remove(code);
            User user = _store.UserOrNull(userId);
            return HttpReply.Text(user == null ? "No user found" : LoginSuccess(user));
        }

        private HttpReply Logout(HttpRequestData r)
        {
            if (_store.Authorize(r.Int("user_id"), r["token"]) == null)
                return HttpReply.Json(Status("error", "Invalid session"));
            _store.EndSession(r["token"]);
            return HttpReply.Json(Status("success", "Logged out"));
        }

        private HttpReply CheckBan(HttpRequestData r)
        {
            User user = UserParam(r, "user_id", "userId");
            int state = user == null ? 0 : _store.BanStateOf(user);
            return HttpReply.Json(new JObject
            {
                ["is_banned"] = state, ["ban_date"] = state == 0 ? "" : user.BanDate.ToString("yyyy-MM-dd HH:mm:ss"),
                ["reason"] = state == 0 ? "" : user.BanReason, ["ban_duration"] = state == 2 ? user.BanDurationMinutes : 0,
            });
        }

        private HttpReply SetProfileImage(HttpRequestData r)
        {
            User user = FormUser(r);
            if (user == null || !r.Files.TryGetValue("file", out byte[] data) || data.Length == 0)
                return HttpReply.Json(Status("error", user == null ? "Invalid session" : "No image"));
            user.AvatarVersion++;
            user.ProfileImage = _store.StoreFile("avatar_" + user.Id + "_" + user.AvatarVersion + ".jpg", data, "image/jpeg");
            return HttpReply.Json(new JObject
            {
                ["status"] = "success", ["image_url"] = user.ProfileImage, ["avatar_version"] = user.AvatarVersion, ["message"] = "",
            });
        }

        private HttpReply SaveNickname(HttpRequestData r)
        {
            User user = FormUser(r);
            string nickname = r["nickname"].Trim();
            if (user == null)
                return Unauthorized();
            if (nickname.Length == 0 || _store.NicknameTaken(nickname, user.Id))
                return HttpReply.Error(409, nickname.Length == 0 ? "Empty nickname" : "Nickname is taken");
            user.Nickname = nickname;
            return HttpReply.Ok();
        }

        private JObject PlayerStats(User u)
        {
            JObject profile = _store.ProfileJson(u);
            var stats = new JObject();
            foreach (string key in new[] { "kills", "deaths", "shots", "hits", "accuracy", "headshotKills", "headshotAccuracy", "assists", "weaponStats" })
                stats[key] = profile[key];
            return stats;
        }

        private static JObject MmrJson(int mmr)
        {
            return new JObject { ["current_mmr"] = mmr, ["min_mmr"] = mmr / 100 * 100, ["max_mmr"] = mmr / 100 * 100 + 100 };
        }

        private JObject AvatarMap(User u)
        {
            Clan clan = _store.ClanOf(u.Id);
            return new JObject
            {
                ["userId"] = u.Id, ["nickname"] = u.Nickname, ["profile_image"] = u.ProfileImage, ["avatar_version"] = u.AvatarVersion,
                ["clan_tag"] = clan?.Tag ?? "", ["clan_avatar_url"] = clan?.AvatarUrl ?? "", ["is_media"] = u.IsMedia,
            };
        }

        private HttpReply PlayerLeftRoom(HttpRequestData r)
        {
            User user = UserParam(r, "userId");
            if (user == null)
                return HttpReply.Text("User not found", 404);
            if (user.ActiveMatchRoom == r["roomId"])
                user.ActiveMatchRoom = "";
            return HttpReply.Text("Player " + user.Id + " left room " + r["roomId"]);
        }

        private HttpReply MediaChannel(HttpRequestData r)
        {
            if (!_store.MediaChannels.TryGetValue(r["url"], out var channel))
                return HttpReply.Json(new JObject { ["success"] = false, ["url"] = r["url"] });
            JObject json = (JObject)channel.Info.DeepClone();
            json["success"] = true;
            json["url"] = channel.Url;
            return HttpReply.Json(json);
        }

        private HttpReply ActivatePromoCode(HttpRequestData r)
        {
            User user = FormUser(r);
            PromoCode promo = null;
            string error = user == null ? "Invalid session" : _store.ActivatePromoCode(user, r["code"], out promo);
            return HttpReply.Json(error != null ? new JObject { ["success"] = false, ["error"] = error }
                : new JObject { ["success"] = true, ["type"] = promo.RewardType, ["value"] = promo.RewardValue });
        }

        private HttpReply SpendGold(HttpRequestData r)
        {
            User user = UserParam(r, "userId", "user_id");
            int amount = r.Int("amount");
            bool ok = user != null && amount > 0 && user.Gold >= amount;
            if (ok)
                user.Gold -= amount;
            return HttpReply.Json(new JObject { ["success"] = ok, ["gold"] = user?.Gold ?? 0, ["message"] = ok ? "" : "Insufficient gold" });
        }

        /// <summary>The daily rewarded-ad limit, counted per Moscow day (UTC+3); a claim pays RewardedAdGold.</summary>
        private HttpReply RewardedAd(HttpRequestData r, bool claim)
        {
            User user = FormUser(r);
            if (user == null)
                return Unauthorized();
            DateTime today = DateTime.UtcNow.AddHours(3).Date;
            int remaining = _store.RewardedAdDailyLimit - user.RewardedAdClaims.Count(t => t.AddHours(3).Date == today);
            bool paid = claim && remaining > 0;
            if (paid)
            {
                user.RewardedAdClaims.Add(DateTime.UtcNow);
                user.Gold += _store.RewardedAdGold;
                remaining--;
            }
            var json = Status(claim && !paid ? "error" : "success", claim && !paid ? "Daily limit reached" : "");
            json["remaining"] = remaining;
            json["daily_limit"] = _store.RewardedAdDailyLimit;
            json["reset_at_msk"] = today.AddDays(1).ToString("dd.MM.yyyy HH:mm");
            if (paid)
            {
                json["added_gold"] = _store.RewardedAdGold;
                json["new_gold"] = user.Gold;
            }
            return HttpReply.Json(json);
        }

        // ----------------------------------------------------------------- /api/users, /api/profile-background

        private HttpReply UserApi(HttpRequestData r, string id, string what)
        {
            User user = _store.UserOrNull(id);
            if (user == null || (what != "profile" && what != "friend-profile"))
                return user == null ? HttpReply.Error(404, "User not found") : null;
            if (what == "profile")
                return HttpReply.Json(_store.ProfileJson(user));
            User caller = ApiUser(r);
            if (caller == null)
                return Unauthorized();
            bool allowed = caller.Id == user.Id || caller.Friends.Contains(user.Id);
            return HttpReply.Json(allowed ? _store.ProfileJson(user) : Status("error", "Not friends"));
        }

        private HttpReply BackgroundApi(HttpRequestData r, string kind)
        {
            User user = UserParam(r, "userId");
            bool mini = kind == "mini";
            if ((kind != "profile" && !mini) || user == null)
                return kind != "profile" && !mini ? null : HttpReply.Json(new JObject { ["error"] = "User not found" }, 404);
            if (r.Method == "GET")
                return HttpReply.Json(_store.BackgroundJson(user));
            User caller = ApiUser(r);
            if (caller == null || caller.Id != user.Id)
                return Unauthorized();
            string url = "";
            if (r.Method == "POST")
            {
                string type = r.ContentType.Split(';')[0].Trim().ToLowerInvariant();
                string extension = type == "image/png" ? "png" : type == "image/jpeg" ? "jpg" : type == "image/webp" ? "webp" : null;
                if (extension == null || r.Body.Length == 0)
                    return HttpReply.Json(Status("error", "Send a PNG, JPEG or WebP image"));
                int version = mini ? ++user.MiniBgVersion : ++user.ProfileBgVersion;
                url = _store.StoreFile(kind + "_" + user.Id + "_" + version + "." + extension, r.Body, type);
            }
            else if (r.Method != "DELETE")
                return null;
            if (mini)
                (user.MiniBgOn, user.MiniBgUrl) = (url.Length > 0, url);
            else
                (user.ProfileBgOn, user.ProfileBgUrl) = (url.Length > 0, url);
            return HttpReply.Json(Status("success", url.Length > 0 ? "Background uploaded" : "Background removed"));
        }
    }
}
