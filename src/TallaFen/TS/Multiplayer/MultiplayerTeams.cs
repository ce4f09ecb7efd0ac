using System.Collections.Generic;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Team lists of the current room, read from each player's "team" property (see TeamExtensions).
    /// </summary>
    public static class MultiplayerTeams
    {
        /// <summary>
        /// Sent as a byte: 1 = red, 2 = blue. None, NoTeam and NotPlaying are other names for none.
        /// </summary>
        public enum Team : byte
        {
            none = 0,
            None = none,
            NoTeam = none,
            NotPlaying = none,
            red = 1,
            blue = 2,
            spectators = 3
        }

        public static Dictionary<Team, List<MultiplayerPlayer>> PlayersPerTeam = CreateTeamLists();

        private static Dictionary<Team, List<MultiplayerPlayer>> CreateTeamLists()
        {
            return new Dictionary<Team, List<MultiplayerPlayer>>
            {
                { Team.none, new List<MultiplayerPlayer>() },
                { Team.red, new List<MultiplayerPlayer>() },
                { Team.blue, new List<MultiplayerPlayer>() },
                { Team.spectators, new List<MultiplayerPlayer>() }
            };
        }

        /// <summary>Sorts the room's players into PlayersPerTeam by their team property.</summary>
        public static void UpdateTeams()
        {
            foreach (List<MultiplayerPlayer> list in PlayersPerTeam.Values)
            {
                list.Clear();
            }

            foreach (MultiplayerPlayer player in MultiplayerNetwork.playerList)
            {
                Team team = player.GetTeam();
                if (!PlayersPerTeam.TryGetValue(team, out List<MultiplayerPlayer> list))
                {
                    list = new List<MultiplayerPlayer>();
                    PlayersPerTeam[team] = list;
                }
                list.Add(player);
            }
        }
    }
}
