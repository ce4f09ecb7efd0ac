using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using Xunit;
using Ui = TallaFen.TS.UI.InGameUI;

namespace TallaFen.Tests.InGameUI
{
    /// <summary>The end of a match: the host's end button, MVP and victory, the results with rewards (the XP and the map vote: Gameplay's MatchClockTests).</summary>
    [Collection("Game")]
    public class MatchEndTests : Gameplay.MatchTestBase
    {
        private readonly GameFixture fixture;

        public MatchEndTests(GameFixture fixture, Xunit.Abstractions.ITestOutputHelper output) : base(fixture, output)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheHostsEndButtonEndsTheMatchForTheRoom()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();
            // The peer joins after the local player has spawned, so it is in the room to receive
            // the end messages.
            var other = new Peer(fixture, "blue");

            // No frames run between the click and the two checks below, so the test expects the
            // end and its reason to be set within the click handler itself.
            Ui.instance.endMatchButton.onClick.Invoke();

            Assert.True(GameManager.instance.MatchEnded);
            Assert.Equal("Ended by host (server)", GameManager.instance.EndGameReason);
            other.WaitFor("gn_force_end_game");
            other.WaitFor("gn_rpc", m => (string)m["method"] == "EndGame");
            Assert.StartsWith("MVP: ", Ui.instance.MVPPlayerText.text);
        }

        [Fact]
        public void GameOverNamesTheWinningTeamAndItsBestPlayer()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();

            InMatch.FromGameServer(new JObject { ["type"] = "gn_game_over", ["reason"] = "win_t" });

            Assert.Equal("ТЕРРОРИСТЫ ПОБЕДИЛИ!", Ui.instance.MVPWinnerTeamText.text);
            Assert.Contains("MVP: " + MultiplayerNetwork.player.NickName, Ui.instance.MVPPlayerText.text);
        }

        [Fact]
        public void ResultsShowTheServersRewards()
        {
            var user = InMatch.Join(fixture);
            InMatch.Spawn();

            // The reward's userId is the local user's own, so the results panel should build
            // exactly one reward card from it.
            InMatch.FromGameServer(new JObject
            {
                ["type"] = "gn_game_over", ["reason"] = "win_t",
                ["rewards"] = new JArray(new JObject { ["userId"] = user.Id, ["nickname"] = user.Nickname, ["rewardType"] = "gold", ["nameText"] = "Gold", ["amount"] = 25 }),
            });
            EndGameResultsPanel panel = Ui.instance.endGameResultsPanel;
            Assert.True(EngineLoop.RunUntil(() => Ui.instance.IsEndGamePanelVisible(), 5f, 0.1f), "no results");
            Assert.True(EngineLoop.RunUntil(() => panel.rewardCardsContainer.GetComponentsInChildren<RewardItemView>().Length == 1, 5f, 0.1f), "no reward card");
        }
    }
}
