/*
 * Holds a player's level and experience points as one serializable record.
 */
using System;

namespace TallaFen.TS.Accounts
{
    /// <summary>Ответ get_player_level.php: {level, xp}.</summary>
    [Serializable]
    public class PlayerLevelData
    {
        public int level;
        public int xp;
    }
}
