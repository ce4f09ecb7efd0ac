/*
 * Serializable record of one player's profile, holding identity, level and experience, combat
 * totals, clan fields, media fields and an array of per-weapon statistics.
 */
using System;

namespace TallaFen.TS.Profile {
    [Serializable]
    public class PlayerProfile
    {
        public int id;
        public string nickname;
        public string profile_image;
        public int level;
        public int xp;
        public int avatar_version;
        public int kills;
        public int deaths;
        public int shots;
        public int hits;
        public float accuracy;
        public int headshotKills;
        public float headshotAccuracy;
        public int assists;
        public float game_time_hours;
        public int clan_id;
        public string clan_tag;
        public string clan_name;
        public string clan_avatar_url;
        public string dev;
        public int is_media;
        public string media_channel_url;

        public WeaponStatisticData[] weaponStats;

        /// <summary>
        /// Unity's serializer skips this field, so it is never filled from serialized data and
        /// stays false until code sets it.
        /// </summary>
        [NonSerialized]
        public bool isDeveloper = false;
    }
}
