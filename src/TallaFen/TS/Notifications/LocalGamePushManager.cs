/*
 * Holds notification ids, channel names, reminder texts and Inspector timing settings, yet its
 * entry points do no work: Awake destroys the component's GameObject, ShouldSendSystemPush always
 * returns false, and the chat, clan-chat and market handlers only discard their arguments.
 * ReadJsonInt and Truncate are private helpers for reading integer fields from JSON and shortening
 * message text.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TallaFen.TS.Notifications
{
    /// <summary>
    /// Локальные уведомления о свёртке игры (до закрытия процесса).
    /// </summary>
    public class LocalGamePushManager : MonoBehaviour
    {
        public const int ReengagementNotificationId = 91001;

        private const string ChannelReengagement = "game_local_push";
        private const string ChannelChat = "game_chat_push";
        private const string ChannelClan = "game_clan_push";
        private const string ChannelMarket = "game_market_push";

        private static readonly int[] ReminderNotificationIds = new int[] { 91003, 91004, 91005 };

        private static readonly string[] DefaultBodyRu = new string[]
        {
            "Враги заждались на точке — зайди и разнеси их! :3",
            "Твой сквад в лобби. Заходи — без тебя катка не та!",
            "Новый матч уже идёт. Хедшоты сами себя не сделают~",
            "Патроны кончаются, а киллы ждут. Вернись в бой!",
            "Раунд начался без тебя — успей зайти и перевернуть игру <3",
            "Фланг, клач, тактика — тебя не хватает. Запускай игру!",
            "Кто-то уже фармит фраги. Ты где? :3",
            "Лобби почти полное — заходи, пока место не заняли!"
        };

        [Tooltip("Тест: в фоне — одно уведомление через 1 мин.")]
        public bool debugRepeatEveryMinuteWhilePaused;

        [Tooltip("Первое напоминание через столько часов после сворачивания")]
        public float hoursAfterPause = 4f;

        [Tooltip("Минимальная задержка (сек), чтобы ОС не отбрасывала fire time")]
        public float minimumDelaySeconds = 60f;

        public static LocalGamePushManager Instance { get; private set; }

        /// <summary>
        /// Destroys the whole GameObject carrying this component, with any other components on it,
        /// at the end of the frame in which it wakes.
        /// </summary>
        private void Awake()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public static bool ShouldSendSystemPush()
        {
            return false;
        }

        /// <summary>
        /// The discards only consume the parameters; nothing is shown or stored.
        /// </summary>
        public static void ShowChatMessage(int peerId, string senderNick, string messageText)
        {
            _ = peerId;
            _ = senderNick;
            _ = messageText;
        }

        public static void ShowClanChatMessage(string clanName, string senderNick, string messageText)
        {
            _ = clanName;
            _ = senderNick;
            _ = messageText;
        }

        public static void HandleMarketChanged(JObject data)
        {
            _ = data;
        }

        /// <summary>
        /// Reads the key as an int from an integer token or from text that parses as one: 7 gives 7
        /// and "42" gives 42, while 3.5, "abc", a JSON null or a missing key give fallback.
        /// </summary>
        private static int ReadJsonInt(JToken obj, string key, int fallback = 0)
        {
            if (obj == null)
                return fallback;
            JToken t = obj[key];
            if (t == null || t.Type == JTokenType.Null)
                return fallback;
            if (t.Type == JTokenType.Integer)
                return t.ToObject<int>();
            if (int.TryParse(t.ToString(), out int i))
                return i;
            return fallback;
        }

        /// <summary>
        /// Flattens line breaks to spaces and trims before measuring; with max 5, "hello world"
        /// becomes "hell…", five characters in all. Null or empty input gives "", and max has to be
        /// at least 1 whenever the text is longer.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (s.Length > max) return s.Substring(0, max - 1) + "…";
            return s;
        }
    }
}
