/*
 * Plain data holder linking one scoreboard row to a player id and to its name, score, kills,
 * deaths, avatar and clan tag UI elements; it has no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class ScoreBoardEntry : MonoBehaviour
    {
        public int PlayerId;
        public Text PlayerNameText;
        public Text PlayerScoreText;
        public Text PlayerKillsText;
        public Text PlayerDeathsText;
        public Image PlayerAvatarImage;
        public Text PlayerClanTagText;
    }
}
