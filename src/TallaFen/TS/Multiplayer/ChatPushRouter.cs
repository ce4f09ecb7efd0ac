using Newtonsoft.Json.Linq;
using TallaFen.TS.Notifications;
using TallaFen.TS.UI;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Routes an incoming private chat message (chat_private_message) to a push notification when
    /// the main menu, which shows its own, is not open.
    /// </summary>
    public static class ChatPushRouter
    {
        public static void HandlePrivateMessage(JObject data)
        {
            int fromUserId = data["fromUserId"]?.Value<int>() ?? 0;
            if (fromUserId <= 0 || fromUserId == SessionManager.UserId || Menu.Instance != null)
                return;

            string nickname = data["nickname"]?.ToString() ?? $"Player_{fromUserId}";
            LocalGamePushManager.ShowChatMessage(fromUserId, nickname, data["content"]?.ToString() ?? "");
        }
    }
}
