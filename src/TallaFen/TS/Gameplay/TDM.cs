/*
 * Runs the team deathmatch rules by answering five EventManager events while the component is
 * enabled. A respawn request spawns the local player on the stored team, a spawn updates
 * GameManager state and hands input back, and the end of the game blocks spawning and freezes
 * input. Score and scoreboard calls go through InGameUI, and a local flag tracks whether the
 * scoreboard is open so refreshes reach it only while shown. Static helpers choose the winning
 * team from an end reason or from scores, and pick the match MVP.
 */
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Team deathmatch game type on the GameTypeHolder: team spawn menu, respawn on the chosen team,
    /// team scores, the TDM scoreboard and the winner and MVP at the end of the match.
    /// </summary>
    public class TDM : MonoBehaviour
    {
        /// <summary>
        /// True while the TDM scoreboard is open. Show opens the board only when this is false, and
        /// Hide and NotifyTeamScoreChanged skip the board calls when it is false.
        /// </summary>
        private bool _scoreBoardVisible;

        /// <summary>
        /// Each listener is paired with a StopListening call in OnDisable using the same method, so
        /// a disabled component gets no events.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening("OnPlayerRespawn", OnPlayerRespawn);
            EventManager.StartListening("OnPlayerSpawn", OnPlayerSpawn);
            EventManager.StartListening("DisableGameType", DisableGameType);
            EventManager.StartListening("ShowSpawnMenu", ShowSpawnMenu);
            EventManager.StartListening("GameTypeEndGame", GameTypeEndGame);
        }

        private void OnDisable()
        {
            EventManager.StopListening("OnPlayerRespawn", OnPlayerRespawn);
            EventManager.StopListening("OnPlayerSpawn", OnPlayerSpawn);
            EventManager.StopListening("DisableGameType", DisableGameType);
            EventManager.StopListening("ShowSpawnMenu", ShowSpawnMenu);
            EventManager.StopListening("GameTypeEndGame", GameTypeEndGame);
        }

        private void DisableGameType()
        {
            // Turning the component off runs OnDisable, which removes all five listeners, this one
            // included.
            enabled = false;
        }

        public void ShowSpawnMenu()
        {
            if (InGameUI.instance != null)
                InGameUI.instance.ShowSpawnMenu();
        }

        public void OnPlayerRespawn()
        {
            GameManager gm = GameManager.instance;
            // Spawns only when spawning is allowed and a team is chosen. The team goes in as its
            // enum name, for example "red".
            if (gm != null && gm.CanSpawn && gm.CurrentTeam != MultiplayerTeams.Team.none)
                gm.SpawnPlayer(gm.CurrentTeam.ToString(), null);
        }

        public void OnPlayerSpawn()
        {
            GameManager gm = GameManager.instance;
            if (gm == null)
                return;
            gm.IsAlive = true;
            gm.HasTeam = true;
            // The network player's team replaces the locally stored team, so the two match after
            // each spawn.
            if (MultiplayerNetwork.player != null)
                gm.CurrentTeam = MultiplayerNetwork.player.GetTeam();
            if (InGameUI.instance != null)
                InGameUI.instance.OnPlayerSpawn();
            if (PlayerInputManager.instance != null)
                PlayerInputManager.instance.FreezePlayerControls = false;
            gm.SetCursorLock(true);
        }

        public void GameTypeEndGame()
        {
            GameManager gm = GameManager.instance;
            if (gm == null)
                return;
            // With CanSpawn false, OnPlayerRespawn no longer spawns. Freezing input makes
            // PlayerInputManager zero movement and look every frame.
            gm.CanSpawn = false;
            gm.IsAlive = false;
            gm.MatchActive = false;
            if (PlayerInputManager.instance != null)
                PlayerInputManager.instance.FreezePlayerControls = true;
            HideScoreBoard();
        }

        public void ForceRefreshTeamScores()
        {
            // Team data is recomputed first so the HUD reads current scores.
            MultiplayerTeams.UpdateTeams();
            NotifyTeamScoreChanged();
        }

        public void NotifyTeamScoreChanged()
        {
            if (InGameUI.instance == null)
                return;
            InGameUI.instance.RefreshTeamScoreHud();
            if (_scoreBoardVisible)
                InGameUI.instance.UpdateTDMScoreBoardRemake();
        }

        /// <summary>
        /// Closes the scoreboard and refreshes the team score HUD from recomputed team data.
        /// </summary>
        public void ResetForNextRound()
        {
            HideScoreBoard();
            MultiplayerTeams.UpdateTeams();
            if (InGameUI.instance != null)
                InGameUI.instance.RefreshTeamScoreHud();
        }

        public void ShowScoreBoard()
        {
            if (InGameUI.instance == null)
                return;
            MultiplayerTeams.UpdateTeams();
            // The board is opened once, but its content is updated on every call, so repeated
            // calls act as refreshes.
            if (!_scoreBoardVisible)
                InGameUI.instance.ShowTDMScoreBoardRemake();
            InGameUI.instance.UpdateTDMScoreBoardRemake();
            _scoreBoardVisible = true;
        }

        public void HideScoreBoard()
        {
            // Returning early makes repeated Hide calls harmless.
            if (!_scoreBoardVisible)
                return;
            _scoreBoardVisible = false;
            if (InGameUI.instance != null)
                InGameUI.instance.HideTDMScoreBoardRemake();
        }

        /// <summary>Winner named in the end reason: bm_win_t / red → red, bm_win_ct / blue → blue, else none.</summary>
        public static MultiplayerTeams.Team ParseWinnerFromEndReason(string reason)
        {
            if (string.IsNullOrEmpty(reason))
                return MultiplayerTeams.Team.none;
            // Lowercasing makes the match case-insensitive. "BM_WIN_CT" becomes "bm_win_ct" and
            // gives blue. The blue checks run first, so a reason naming both teams gives blue.
            string r = reason.ToLowerInvariant();
            if (r.Contains("win_ct") || r.Contains("blue"))
                return MultiplayerTeams.Team.blue;
            if (r.Contains("win_t") || r.Contains("red"))
                return MultiplayerTeams.Team.red;
            return MultiplayerTeams.Team.none;
        }

        /// <summary>The higher team score wins; a tie is decided by the teams' kills, and stays none if those tie too.</summary>
        public static MultiplayerTeams.Team ResolveWinnerTeam(int redScore, int blueScore, MultiplayerPlayer[] players)
        {
            // Example: red 5, blue 3 gives red, and the kills are not counted.
            if (redScore != blueScore)
                return redScore > blueScore ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
            // Breaks a score tie by summing kills per team. Null players and players on neither
            // team are skipped. Example: red players with 2 and 3 kills give 5, blue has 4, so red
            // wins.
            int redKills = 0;
            int blueKills = 0;
            if (players != null)
            {
                foreach (MultiplayerPlayer p in players)
                {
                    if (p == null)
                        continue;
                    MultiplayerTeams.Team team = p.GetTeam();
                    if (team == MultiplayerTeams.Team.red)
                        redKills += p.GetKills();
                    else if (team == MultiplayerTeams.Team.blue)
                        blueKills += p.GetKills();
                }
            }
            if (redKills == blueKills)
                return MultiplayerTeams.Team.none;
            return redKills > blueKills ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
        }

        /// <summary>The player with the most kills on the winning team (any team when there is no winner); id is the user id.</summary>
        public static void PickMatchMvp(MultiplayerPlayer[] players, MultiplayerTeams.Team winnerTeam, out string name, out int kills,
            out int id, out MultiplayerPlayer player)
        {
            // The outputs are cleared first, so a null array or no eligible player leaves name
            // null and the numbers 0.
            name = null;
            kills = 0;
            id = 0;
            player = null;
            if (players == null)
                return;
            foreach (MultiplayerPlayer p in players)
            {
                // With no winner every player is eligible; otherwise only the winning team's
                // players count.
                if (p == null || (winnerTeam != MultiplayerTeams.Team.none && p.GetTeam() != winnerTeam))
                    continue;
                int k = p.GetKills();
                // A candidate replaces the current pick when it has more kills, or equal kills and
                // a strictly higher score. Example: A has 5 kills and 100 score, B has 5 kills and
                // 120, so B is picked. On a full tie the first player found stays.
                if (player != null && (k < kills || (k == kills && p.GetScore() <= player.GetScore())))
                    continue;
                player = p;
                kills = k;
            }
            if (player != null)
            {
                name = player.NickName;
                // kills already holds the chosen player's count; the name and id are read only
                // once, for the final pick.
                id = InGameUI.GetUserIdFromPhotonPlayer(player);
            }
        }
    }
}
