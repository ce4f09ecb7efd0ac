/*
 * Serializable data holders for server replies: a user profile with nickname, image, media flag
 * and channel URL, and a generic response of success, error, status, message and action strings.
 */
using System;

namespace TallaFen.TS.Accounts
{
    /// <summary>
    /// Профиль пользователя
    /// </summary>
    [Serializable]
    public class UserProfile
    {
        public string id;
        public string nickname;
        public string profile_image;
        public int is_media; // 0 = обычный, 1 = блогер/автор
        public string media_channel_url;
        public string error;
    }

    /// <summary>
    /// Общий ответ сервера.
    /// </summary>
    [Serializable]
    public class ServerResponse
    {
        public string success;
        public string error;
        public string status;
        public string message;
        public string action;
    }
}
