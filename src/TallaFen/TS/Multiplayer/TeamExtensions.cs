/*
 * Reads and writes the player's team under the "team" custom property key. SetTeam stores the team
 * as a byte and then calls MultiplayerTeams.UpdateTeams, while GetTeam accepts several stored
 * encodings and falls back to none.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Player Team Extension. To set team for player call player.SetTeam(MultiplayerTeams.Team.red) or player.SetTeam(MultiplayerTeams.Team.blue).
    /// </summary>
    public static class TeamExtensions
    {
        public static MultiplayerTeams.Team GetTeam(this MultiplayerPlayer player)
        {
            if (player.CustomProperties.ContainsKey("team"))
            {
                var t = player.CustomProperties["team"];
                if (t is MultiplayerTeams.Team) return (MultiplayerTeams.Team)t;
                if (t is byte) return (MultiplayerTeams.Team)(byte)t;
                // Int and long values are narrowed to byte without a range check, so an int 258
                // maps to team value 2.
                if (t is int) return (MultiplayerTeams.Team)(byte)(int)t;
                if (t is long) return (MultiplayerTeams.Team)(byte)(long)t;
                // Names match case-insensitively, so "RED" gives red; any other string falls
                // through to none.
                if (t is string s)
                {
                    if (string.Equals(s, "red", System.StringComparison.OrdinalIgnoreCase)) return MultiplayerTeams.Team.red;
                    if (string.Equals(s, "blue", System.StringComparison.OrdinalIgnoreCase)) return MultiplayerTeams.Team.blue;
                    if (string.Equals(s, "none", System.StringComparison.OrdinalIgnoreCase)) return MultiplayerTeams.Team.none;
                }
            }
            return MultiplayerTeams.Team.none;
        }

        public static void SetTeam(this MultiplayerPlayer player, MultiplayerTeams.Team team)
        {
            var customPlayerProp = new ExitGames.Client.Photon.Hashtable { { "team", (byte)team } };
            player.SetCustomProperties(customPlayerProp);
            // UpdateTeams is called only after SetCustomProperties has been called with the new
            // team.
            MultiplayerTeams.UpdateTeams();
        }
    }
}
