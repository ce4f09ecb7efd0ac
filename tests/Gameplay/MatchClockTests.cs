// The match of a room that the stand-in game server hosts, as the client lives it: the open spawn menu shows a
// player who picks a team until he leaves, the server's clock counts down from the room's time limit and ends the
// match, the results show the XP the server worked out from the room's kills and teams and each player's reward, the
// player votes on the results panel's map row, and the voted map loads for the next match.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using InMatch = TallaFen.Tests.InGameUI.InMatch;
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
        public void TheOpenSpawnMenuShowsAPlayerWhoPicksATeamUntilHeLeaves()
        {
            Match.Join(_fixture, "TDM");
            Assert.True(EngineLoop.RunUntil(() => Hud.instance.TDMSpawnMenu.activeInHierarchy, 20f), "no spawn menu");
            var other = new Peer(_fixture, "blue");
            Assert.DoesNotContain(other.User.Nickname, InMatch.Texts(Hud.instance.ContainerBlueTeamSpawn));

            other.Send(new JObject { ["type"] = "gn_select_team", ["team"] = "blue" });

            Assert.True(EngineLoop.RunUntil(() => InMatch.Texts(Hud.instance.ContainerBlueTeamSpawn).Contains(other.User.Nickname), 20f), "not in the blue list");
            other.Send(new JObject { ["type"] = "gn_leave_room" });
            Assert.True(EngineLoop.RunUntil(() => !InMatch.Texts(Hud.instance.ContainerBlueTeamSpawn).Contains(other.User.Nickname), 20f), "still in the blue list");
        }

        [Fact]
        public void TheServersClockEndsTheMatchWithItsXpAndRewardsThenTheVotedMapLoads()
        {
            GameManager gm = Match.Join(_fixture, "TDM");
            int limit = System.Convert.ToInt32(MultiplayerNetwork.room.CustomProperties["tl"]);
            Assert.True(limit > 0 && limit <= 60, "the room's time limit is " + limit + " s");
            Match.ChooseTeam(red: true);
            Assert.Equal(MultiplayerTeams.Team.red, MultiplayerNetwork.player.GetTeam());
            // A blue player whose client reports its death by the local player's hand; he leaves after the match.
            var other = new Peer(_fixture, "blue");
            other.Send(new JObject
            {
                ["type"] = "gn_player_kill", ["killerId"] = SessionManager.ResolveUserId(), ["victimId"] = other.User.Id,
                ["killerPhotonId"] = MultiplayerNetwork.player.ID, ["victimPhotonId"] = other.User.Id, ["killerTeam"] = "red", ["victimTeam"] = "blue",
                ["killerNick"] = MultiplayerNetwork.player.NickName, ["victimNick"] = other.User.Nickname, ["weaponName"] = "Rifle",
            });

            // The HUD's timer counts down with the server's ticks, and the match ends at the limit.
            Text timer = Hud.instance.IngameTimerText;
            Assert.True(EngineLoop.RunUntil(() => timer.text != "" && timer.text != $"{limit / 60}:{limit % 60:00}", 20f), timer.text);
            Assert.True(EngineLoop.RunUntil(() => gm.MatchEnded, limit + 20f), "match not ended");
            Assert.Equal("Time limit Reached!", gm.EndGameReason);

            // One kill and the winning team: 10 + 50 XP.
            EndGameResultsPanel panel = Hud.instance.endGameResultsPanel;
            Assert.True(EngineLoop.RunUntil(() => panel.earnedXpDescriptionText.text.StartsWith("+60"), 20f), panel.earnedXpDescriptionText.text);
            Assert.True(EngineLoop.RunUntil(() => _fixture.Store.GetUser(SessionManager.ResolveUserId()).Xp == 60, 20f), "XP not saved");

            // Each player's reward row, 10 gold, in his balance on the backend.
            RewardItemView[] rows = null;
            Assert.True(EngineLoop.RunUntil(() => (rows = panel.rewardCardsContainer.GetComponentsInChildren<RewardItemView>()).Length == 2, 20f), "no reward rows");
            Assert.Equal(new[] { MultiplayerNetwork.player.NickName, other.User.Nickname }.OrderBy(n => n), rows.Select(r => r.nicknameText.text).OrderBy(n => n));
            Assert.All(rows, r => Assert.Equal("+10", r.nameText.text));
            Assert.Equal(10, _fixture.Store.GetUser(SessionManager.ResolveUserId()).Gold);
            Assert.Equal(10, other.User.Gold);
            other.Send(new JObject { ["type"] = "gn_leave_room" });

            // The vote: the row of the room's map, its button once voting opens.
            NextLevelView row = null;
            Assert.True(EngineLoop.RunUntil(() => (row = panel.mapVoteRowsContainer.GetComponentsInChildren<NextLevelView>()
                .FirstOrDefault(r => r.MapIndex == 0 && r.voteButton.interactable)) != null, 20f), "no open vote row");
            Assert.Equal("Sand Yards", row.MapName);
            int loads = 0;
            void Counted(Scene s, LoadSceneMode m) { if (s.name == "Sand Yards") loads++; }
            SceneManager.sceneLoaded += Counted;
            try
            {
                row.voteButton.onClick.Invoke();
                Assert.True(EngineLoop.RunUntil(() => loads == 1 && !gm.IsMapLoadingScreenActive(), 20f), "loads " + loads);
            }
            finally
            {
                SceneManager.sceneLoaded -= Counted;
            }

            // The next match starts on the server's clock.
            Assert.True(EngineLoop.RunUntil(() => gm.MatchActive && !gm.MatchEnded, 20f), "next match not started");
            Assert.False(Hud.instance.IsMatchEndFlowActive());
        }
    }
}
