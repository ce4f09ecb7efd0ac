using System;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// XP a player earned in the match, read from gn_game_over.
    /// </summary>
    [Serializable]
    public class MatchXpAward
    {
        public int userId;
        public string nickname;
        public int earnedXp;
        public int kills;
        public int score;
        public bool teamWon;
    }
}
