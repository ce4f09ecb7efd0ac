/*
 * Plain serializable data holders for friends, pending friend requests with their count, and
 * profile background settings; they have no methods, and every field is public and set directly.
 */
using System;
using System.Collections.Generic;

namespace TallaFen.TS.Accounts
{
    [Serializable]
    public class Friend
    {
        public int id;
        public string nickname;
        public string avatarUrl;
        public bool isDeveloper;
        /// <summary>
        /// Unlike the bool isDeveloper, this is an int, so it holds a number rather than a
        /// true/false flag.
        /// </summary>
        public int isMedia;
        public string mediaChannelUrl;
        public string miniProfileBackgroundUrl;  // URL фона MINI профиля
        /// <summary>
        /// The flag is kept as a string rather than a bool.
        /// </summary>
        public string fonMINIOn;                  // Флаг использования фона MINI
        public string fonMINI_url;                // URL кастомного фона MINI
        public int avatar_version;
    }

    [Serializable]
    public class FriendsList
    {
        public List<Friend> friends;
    }

    [Serializable]
    public class FriendRequest
    {
        public int id;
        public string nickname;
        public string profile_image;
        public int avatar_version;
        public int is_media;
        public string media_channel_url;
    }

    [Serializable]
    public class FriendRequestResponse
    {
        /// <summary>
        /// Stored apart from requests, so nothing here keeps it equal to requests.Count.
        /// </summary>
        public int count;
        public List<FriendRequest> requests;
    }
    
    [System.Serializable]
    public class UserBackgroundData
    {
        public string fonOn;
        public string fon_url;
        public string fonMINIOn;
        public string fonMINI_url;
        public int profile_bg_version;
        public int mini_profile_bg_version;
        /// <summary>
        /// Travels in the same object as the background fields.
        /// </summary>
        public string error;
    }
}
