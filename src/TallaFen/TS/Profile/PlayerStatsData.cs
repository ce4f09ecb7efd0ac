/*
 * Two serializable data classes: a player's combat totals with an array of per-weapon records,
 * each record holding a weapon id and that weapon's kill and headshot-kill counts.
 */
using System;

namespace TallaFen.TS.Profile {
    [Serializable]
    public class PlayerStatsData
    {
        public int kills;
        public int deaths;
        public int shots;
        public int hits;
        public int headshotKills;
        public float headshotAccuracy;
        public int assists;
        public WeaponStatisticData[] weaponStats;
    }

    [Serializable]
    public class WeaponStatisticData
    {
        public int weaponId;
        public int kills;
        public int headshotKills;
    }
}
