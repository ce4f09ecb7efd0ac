/*
 * Stores a player's score under the "score" custom property key. SetScore writes a value outright,
 * AddScore reads the current value through GetScore and writes back the sum, and GetScore falls
 * back to 0 when the key is absent.
 */
using UnityEngine;
using ExitGames.Client.Photon;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Custom player property for Scores.
    /// </summary>
    public class MultiplayerPlayerScores : MonoBehaviour
    {
        /// <summary>
        /// New custom Photon Player Property named score.
        /// </summary>
        public const string PlayerScoreProp = "score";
    }

    /// <summary>
    /// Extensions reading and writing the score player property.
    /// </summary>
    public static class ScoreExtensions
    {
        public static void SetScore(this MultiplayerPlayer player, int newScore)
        {
            var hash = new Hashtable();
            hash[MultiplayerPlayerScores.PlayerScoreProp] = newScore;
            player.SetCustomProperties(hash);
        }

        public static void AddScore(this MultiplayerPlayer player, int scoreToAddToCurrent)
        {
            // A missing score reads as 0, so the first AddScore(5) writes 5; with 5 stored,
            // AddScore(3) writes 8.
            int current = GetScore(player);
            current = current + scoreToAddToCurrent;

            var hash = new Hashtable();
            hash[MultiplayerPlayerScores.PlayerScoreProp] = current;
            player.SetCustomProperties(hash);
        }

        public static int GetScore(this MultiplayerPlayer player)
        {
            object score;
            if (player.CustomProperties.TryGetValue(MultiplayerPlayerScores.PlayerScoreProp, out score))
            {
                // Unboxing succeeds only when the stored value is a boxed int.
                return (int) score;
            }

            return 0;
        }
    }
}
