// The match of a room that the stand-in game server hosts, as the client lives it: the server's clock counts
// down from the room's time limit and ends the match, the results show the XP the server worked out from the
// room's kills and teams, the player votes on the results panel's map row, and the voted map loads for the next match.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Peer = TallaFen.Tests.InGameUI.Peer;

namespace TallaFen.Tests.Gameplay
{
    using Hud = TallaFen.TS.UI.InGameUI;

    [Collection("Game")]
    public class MatchClockTests
    {
        private readonly GameFixture _fixture;

        public MatchClockTests(GameFixture fixture)
        {
            fixture.Reset();
            _fixture = fixture;
        }

        [Fact]
        public void TheServersClockEndsTheMatchWithItsXpThenTheVotedMapLoads()
        {
            GameManager gm = Match.Join(_fixture, "TDM");
            int limit = System.Convert.ToInt32(MultiplayerNetwork.room.CustomProperties["tl"]);
            Assert.True(limit > 0 && limit <= 60, "the room's time limit is " + limit + " s");
            Match.ChooseTeam(red: true);
            Assert.Equal(MultiplayerTeams.Team.red, MultiplayerNetwork.player.GetTeam());
            // A blue player whose client reports its death by the local player's hand, then leaves.
            var other = new Peer(_fixture, "blue");
            other.Send(new JObject
            {
                ["type"] = "gn_player_kill", ["killerId"] = SessionManager.ResolveUserId(), ["victimId"] = other.User.Id,
                ["killerPhotonId"] = MultiplayerNetwork.player.ID, ["victimPhotonId"] = other.User.Id, ["killerTeam"] = "red", ["victimTeam"] = "blue",
                ["killerNick"] = MultiplayerNetwork.player.NickName, ["victimNick"] = other.User.Nickname, ["weaponName"] = "Rifle",
            });
            other.Send(new JObject { ["type"] = "gn_leave_room" });

            // The HUD's timer counts down with the server's ticks, and the match ends at the limit.
            Text timer = Hud.instance.IngameTimerText;
            Assert.True(EngineLoop.RunUntil(() => timer.text != "" && timer.text != $"{limit / 60}:{limit % 60:00}", 3f), timer.text);
            Assert.True(EngineLoop.RunUntil(() => gm.MatchEnded, limit + 3f), "match not ended");
            Assert.Equal("Time limit Reached!", gm.EndGameReason);

            // One kill and the winning team: 10 + 50 XP.
            EndGameResultsPanel panel = Hud.instance.endGameResultsPanel;
            Assert.True(EngineLoop.RunUntil(() => panel.earnedXpDescriptionText.text.StartsWith("+60"), 10f), panel.earnedXpDescriptionText.text);
            Assert.True(EngineLoop.RunUntil(() => _fixture.Store.GetUser(SessionManager.ResolveUserId()).Xp == 60, 5f), "XP not saved");

            // The vote: the row of the room's map, its button once voting opens.
            NextLevelView row = null;
            Assert.True(EngineLoop.RunUntil(() => (row = panel.mapVoteRowsContainer.GetComponentsInChildren<NextLevelView>()
                .FirstOrDefault(r => r.MapIndex == 0 && r.voteButton.interactable)) != null, 8f), "no open vote row");
            Assert.Equal("Sand Yards", row.MapName);
            int loads = 0;
            void Counted(Scene s, LoadSceneMode m) { if (s.name == "Sand Yards") loads++; }
            SceneManager.sceneLoaded += Counted;
            try
            {
                row.voteButton.onClick.Invoke();
                Assert.True(EngineLoop.RunUntil(() => loads == 1 && !gm.IsMapLoadingScreenActive(), 8f), "loads " + loads);
            }
            finally
            {
                SceneManager.sceneLoaded -= Counted;
            }

            // The next match starts on the server's clock.
            Assert.True(EngineLoop.RunUntil(() => gm.MatchActive && !gm.MatchEnded, 4f), "next match not started");
            Assert.False(Hud.instance.IsMatchEndFlowActive());
        }
    }
}
