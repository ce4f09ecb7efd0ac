/*
 * Serializable data holder for a player's profile image, clan tag and related fields.
 */
using System;
namespace TallaFen.TS.Gameplay
{
    [Serializable]
    public class PlayerProfileResponse
    {
        public string profile_image;
        public int is_media;
        public string clan_tag;
        public int avatar_version;
    }
}
