using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TallaFen.TS.UI;

namespace TallaFen.TS.Notifications
{
    /// <summary>
    /// Unread chat counts of the signed-in player: per private-chat peer ("p" + peer id), the clan
    /// chat and the global chat. A chat counts the other players' messages newer than the newest
    /// message the player has read there; these read marks are kept per user in PlayerPrefs. The
    /// clan and global chats start as read, a private chat without a mark counts the peer's recent
    /// messages.
    /// </summary>
    public static class ChatUnreadStore
    {
        public const string ClanChat = "clan";
        public const string GlobalChat = "global";
        private const int RecentLimit = 10;

        private static readonly Dictionary<int, int> privateCounts = new Dictionary<int, int>();
        /// <summary>Start of the running fetch, -1 when none; a fetch older than 30 s counts as lost (its owner stopped it).</summary>
        private static float fetchStartedAt = -1f;

        public static event Action OnChanged;

        public static int ClanCount { get; private set; }
        public static int GlobalCount { get; private set; }
        public static int PrivateCount => privateCounts.Values.Sum();
        public static int Total => PrivateCount + ClanCount + GlobalCount;

        public static string FormatCount(int count)
        {
            return count > 99 ? "99+" : count.ToString();
        }

        public static void BumpPrivateFromPeer(int peerId)
        {
            if (peerId <= 0)
                return;
            privateCounts.TryGetValue(peerId, out int count);
            privateCounts[peerId] = count + 1;
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Marks a chat read up to the date of the newest message shown in it; a null or
        /// unreadable date only clears the count.
        /// </summary>
        public static void MarkRead(string chat, string newestDate)
        {
            int userId = SessionManager.ResolveUserId();
            if (userId > 0 && TryParseDate(newestDate, out DateTime newest) && newest > ReadMark(userId, chat))
                PlayerPrefs.SetString(MarkKey(userId, chat), newest.Ticks.ToString(CultureInfo.InvariantCulture));
            SetCount(chat, 0);
            OnChanged?.Invoke();
        }

        /// <summary>Counts again from the newest messages of every private chat, the clan chat and the global chat.</summary>
        public static IEnumerator FetchFromServerCoroutine()
        {
            int userId = SessionManager.ResolveUserId();
            if (userId <= 0 || fetchStartedAt >= 0f && Time.unscaledTime - fetchStartedAt < 30f)
                yield break;
            fetchStartedAt = Time.unscaledTime;
            try
            {
                WWWForm form = new WWWForm();
                form.AddField("userId", userId);
                SessionManager.AddTokenToForm(form);
                PlayerCardList cards;
                using (UnityWebRequest www = UnityWebRequest.Post("https://game-api.example/TS/get_chats.php", form))
                {
                    yield return www.SendWebRequest();
                    cards = Parse<PlayerCardList>(www);
                }

                foreach (PlayerCardData card in cards?.playerCards ?? new List<PlayerCardData>())
                {
                    WWWForm messagesForm = new WWWForm();
                    messagesForm.AddField("userId", userId);
                    messagesForm.AddField("chatUserId", card.playerId);
                    messagesForm.AddField("limit", RecentLimit);
                    messagesForm.AddField("offset", 0);
                    using (UnityWebRequest www = UnityWebRequest.Post("https://tallafen.ru/TS/get_messages.php", messagesForm))
                    {
                        yield return www.SendWebRequest();
                        MessageList list = Parse<MessageList>(www);
                        if (list?.messages != null)
                            SetCount("p" + card.playerId, CountNewer(userId, "p" + card.playerId,
                                list.messages.Select(m => (m.date, m.sender_id == card.playerId)), false));
                    }
                }

                string clanId = Menu.Instance != null ? Menu.Instance.CurrentClanId : null;
                if (!string.IsNullOrEmpty(clanId))
                {
                    using (UnityWebRequest www = UnityWebRequest.Get($"https://tallafen.ru/TS/get_clan_messages.php?clan_id={clanId}&offset=0&limit={RecentLimit}"))
                    {
                        yield return www.SendWebRequest();
                        ClanMessageList list = Parse<ClanMessageList>(www);
                        if (list?.messages != null)
                            SetCount(ClanChat, CountNewer(userId, ClanChat,
                                list.messages.Select(m => (m.created_at, m.user_id != userId.ToString())), true));
                    }
                }

                using (UnityWebRequest www = UnityWebRequest.Get($"https://tallafen.ru/TS/get_global_messages.php?offset=0&limit={RecentLimit}"))
                {
                    yield return www.SendWebRequest();
                    GlobalMessageList list = Parse<GlobalMessageList>(www);
                    if (list?.messages != null)
                        SetCount(GlobalChat, CountNewer(userId, GlobalChat,
                            list.messages.Select(m => (m.created_at, m.user_id != userId)), true));
                }
            }
            finally
            {
                fetchStartedAt = -1f;
            }
            OnChanged?.Invoke();
        }

        private static int CountNewer(int userId, string chat, IEnumerable<(string date, bool fromOther)> messages, bool startAsRead)
        {
            var dated = messages.Select(m => (when: TryParseDate(m.date, out DateTime t) ? t : DateTime.MinValue, m.fromOther)).ToList();
            if (startAsRead && !PlayerPrefs.HasKey(MarkKey(userId, chat)))
            {
                DateTime newest = dated.Count > 0 ? dated.Max(m => m.when) : DateTime.MinValue;
                PlayerPrefs.SetString(MarkKey(userId, chat), newest.Ticks.ToString(CultureInfo.InvariantCulture));
                return 0;
            }
            DateTime mark = ReadMark(userId, chat);
            return dated.Count(m => m.fromOther && m.when > mark);
        }

        private static void SetCount(string chat, int count)
        {
            if (chat == ClanChat)
                ClanCount = count;
            else if (chat == GlobalChat)
                GlobalCount = count;
            else if (int.TryParse(chat.Substring(1), out int peerId) && count > 0)
                privateCounts[peerId] = count;
            else
                privateCounts.Remove(peerId);
        }

        private static string MarkKey(int userId, string chat)
        {
            return "ChatReadMark_" + userId + "_" + chat;
        }

        private static DateTime ReadMark(int userId, string chat)
        {
            return long.TryParse(PlayerPrefs.GetString(MarkKey(userId, chat), ""), out long ticks) ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
        }

        private static bool TryParseDate(string date, out DateTime utc)
        {
            return DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
        }

        private static T Parse<T>(UnityWebRequest www) where T : class
        {
            if (www.result != UnityWebRequest.Result.Success)
                return null;
            try
            {
                return JsonUtility.FromJson<T>(www.downloadHandler.text);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ChatUnread] " + www.url + ": " + e.Message);
                return null;
            }
        }
    }
}
