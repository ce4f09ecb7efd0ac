/*
 * Keeps kill, death and assist counts as custom player properties under the keys declared on
 * NetworkPlayerStats. Each Get method reads its key and converts the value to int, returning 0
 * when the key is missing or the value cannot be converted. Each Add method reads through the
 * matching Get, adds the argument, and writes the total back in a one-entry hashtable. Kills and
 * deaths also have Set methods that overwrite the value directly, while assists can only be added
 * to.
 */
using System;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Custom player property keys for kills, deaths and assists.
    /// </summary>
    public class NetworkPlayerStats : MonoBehaviour
    {
        /// <summary>
        /// Custom kills prop holding local players kill count.
        /// </summary>
        public const string PlayerKillProp = "kills";

        /// <summary>
        /// Custom deaths prop holding local players death count.
        /// </summary>
        public const string PlayerDeathProp = "deaths";

        /// <summary>
        /// Custom assist prop holding local players assist count.
        /// </summary>
        public const string PlayerAssistProp = "assists";
    }

    /// <summary>
    /// PUN extensions manipulating custom player properties
    /// </summary>
    public static class KillsDeathsExtensions
    {
        public static void SetKills(this MultiplayerPlayer player, int newKills)
        {
            var hash = new Hashtable();
            hash[NetworkPlayerStats.PlayerKillProp] = newKills;
            player.SetCustomProperties(hash);
        }

        public static void AddKill(this MultiplayerPlayer player, int killToAddToCurrent)
        {
            // With 4 kills stored, AddKill(1) reads 4 and writes 5; a negative argument lowers the
            // count.
            int current = GetKills(player);
            current = current + killToAddToCurrent;

            var hash = new Hashtable();
            hash[NetworkPlayerStats.PlayerKillProp] = current;
            player.SetCustomProperties(hash);
        }

        public static int GetKills(this MultiplayerPlayer player)
        {
            object kills;
            if (player.CustomProperties.TryGetValue(NetworkPlayerStats.PlayerKillProp, out kills))
            {
                try
                {
                    // Convert.ToInt32 accepts other numeric types, so a stored byte or long is
                    // read as well as an int, and a null value gives 0.
                    return Convert.ToInt32(kills);
                }
                catch
                {
                    // A value that cannot become an int, such as a non-numeric string or a long
                    // beyond int range, reads as 0 instead of throwing.
                    return 0;
                }
            }

            return 0;
        }

        public static void SetDeaths(this MultiplayerPlayer player, int newDeaths)
        {
            var hash = new Hashtable();
            hash[NetworkPlayerStats.PlayerDeathProp] = newDeaths;
            player.SetCustomProperties(hash);
        }

        public static void AddDeath(this MultiplayerPlayer player, int deathToAddToCurrent)
        {
            // Uses the same read-then-write as AddKill, so deaths start from 0 when the key was
            // never set.
            int current = GetDeaths(player);
            current = current + deathToAddToCurrent;

            var hash = new Hashtable();
            hash[NetworkPlayerStats.PlayerDeathProp] = current;
            player.SetCustomProperties(hash);
        }

        public static int GetDeaths(this MultiplayerPlayer player)
        {
            object deaths;
            if (player.CustomProperties.TryGetValue(NetworkPlayerStats.PlayerDeathProp, out deaths))
            {
                try
                {
                    return Convert.ToInt32(deaths);
                }
                catch
                {
                    return 0;
                }
            }

            return 0;
        }

        public static void AddAssist(this MultiplayerPlayer player, int assistToAdd)
        {
            // Assists have no setter, so the first AddAssist starts from the 0 that GetAssists
            // returns for a missing key.
            int current = GetAssists(player);
            current = current + assistToAdd;

            var hash = new Hashtable();
            hash[NetworkPlayerStats.PlayerAssistProp] = current;
            player.SetCustomProperties(hash);
        }

        public static int GetAssists(this MultiplayerPlayer player)
        {
            object assist;
            if (player.CustomProperties.TryGetValue(NetworkPlayerStats.PlayerAssistProp, out assist))
            {
                try
                {
                    return Convert.ToInt32(assist);
                }
                catch
                {
                    // A failed conversion falls back to 0, the same as in GetKills and GetDeaths.
                    return 0;
                }
            }

            return 0;
        }
    }
}
