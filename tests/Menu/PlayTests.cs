// Playing from the main menu: casual matchmaking on the game server (search, cancel, match, join),
// leaving and rejoining a running match, the server browser with the public rooms, and creating a room.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.Tests.Gameplay;
using TallaFen.Tests.Multiplayer;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    /// <summary>
    /// Plays from the main menu against the fixture's game server, with a Peer on UDP as the second
    /// player in matchmaking. In most tests, Match.Start signs in and Match.PickMode selects TDM.
    /// The tests then drive the menu's buttons and wait until MultiplayerNetwork reports a room,
    /// checking its name and custom properties. Casual search is started, cancelled and restarted
    /// until matched. Ranked search needs both sides to accept. A stored active match room offers
    /// reconnect and disconnect. The server browser lists and joins public rooms, and a created
    /// room carries its mode and bots. Each test that joins a room ends with Match.Leave, so the
    /// next test starts from the menu.
    /// </summary>
    [Collection("Game")]
    public class PlayTests
    {
        private readonly GameFixture fixture;

        public PlayTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // A new instance runs for every test, so this reset gives each test a fresh store.
            fixture.Reset();
        }

        /// <summary>The program started signed in, the game modes opened from Play and TDM picked on its button.</summary>
        private MenuUi MenuWithTdmPicked(out User me)
        {
            me = Match.Start(fixture);
            return Match.PickMode("TDM");
        }

        /// <summary>
        /// isSearching has no public accessor, so it is read by reflection; MenuClient.Get also
        /// looks through base types.
        /// </summary>
        private static bool Searching(MenuUi menu) => MenuClient.Get<bool>(menu, "isSearching");

        [Fact]
        public void CasualSearchCancelsAndThenMatchesIntoTheMatchRoom()
        {
            MenuUi menu = MenuWithTdmPicked(out _);
            // The Play button's animator shows each search and stops at the cancel and at the found match, with no matchmaking error.
            var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Collects error logs from the whole run so matchmaking errors can be checked after
            // the match is found.
            Application.LogCallback log = (text, stack, type) => { if (type == LogType.Error) errors.Enqueue(text); };
            Application.logMessageReceived += log;
            menu.startMatchmakingButton.onClick.Invoke();
            // Waiting for the timer to reach 0:01 proves the search has run for at least a second
            // before it is cancelled.
            MenuClient.Until(() => Searching(menu) && menu.passTimeText.text == "0:01", "search not running");
            bool searchShown = menu.playButtonAnimator.GetBool("IsSearching");
            // During a search, the Play button cancels it, and the flag must drop at once, without
            // waiting a frame.
            menu.playButton.onClick.Invoke();
            Assert.False(Searching(menu));
            bool searchShownAfterCancel = menu.playButtonAnimator.GetBool("IsSearching");

            var pool = new JArray(new JObject { ["index"] = 0, ["name"] = "Sand Yards" });
            Peer other = Peer.Game(fixture, MenuClient.NewUser(fixture));
            other.Transport.StartMatchmaking("TDM", pool);
            // A queue size of 1 proves the other player waits alone, so the menu's next search
            // must pair with it.
            Assert.Equal(1, (int)other.WaitFor("matchmaking_response")["queueSize"]);
            menu.startMatchmakingButton.onClick.Invoke();
            bool searchShownAgain = menu.playButtonAnimator.GetBool("IsSearching");
            // The match id comes from the other player's start message and must match the room the
            // menu joins.
            string matchId = (string)other.WaitFor("mm_match_start")["matchId"];
            MenuClient.Until(() => menu.matchConfirmationPanel.activeSelf, "match not shown");
            Application.logMessageReceived -= log;
            // The animator flag is sampled at each step: on while searching, off after the cancel,
            // on again, and off once the match is shown.
            Assert.Equal((true, false, true, false), (searchShown, searchShownAfterCancel, searchShownAgain, menu.playButtonAnimator.GetBool("IsSearching")));
            // Only errors tagged with the matchmaking prefix fail the test; other error logs are
            // ignored.
            Assert.DoesNotContain(errors, e => e.StartsWith("[Matchmaking]"));
            Match.InMap();
            Assert.Equal(matchId, MultiplayerNetwork.room.Name);
            Assert.Equal("TDM", (string)MultiplayerNetwork.room.CustomProperties["gm"]);
            Match.Leave();
        }

        [Fact]
        public void CreatedServerCarriesTheChosenModeAndBots()
        {
            MenuUi menu = MenuWithTdmPicked(out User me);
            Match.Click(menu.createServerButton);
            // The panel must be active and the modes canvas hidden before its map buttons are
            // clicked.
            MenuClient.Until(() => menu.serverPanelCreateController.activeInHierarchy && !menu.gameModesCanvas.activeSelf, "create-server panel not shown");
            Match.Click(menu.mapControllerRoom.transform.Find("TDM_CREATE").GetComponent<Button>());
            Match.Click(menu.mapControllerRoom.transform.Find("SAND_YARDS_CREATE").GetComponent<Button>());
            string name = "room " + me.Id;
            menu.serverNameInputField.text = name;
            menu.addBotsToggle.isOn = true;
            // 50 is typed, but the test asserts 12 as the room's bot_count.
            menu.botCountInputField.text = "50";
            menu.createServerConfirmButton.onClick.Invoke();
            MenuClient.Until(() => MultiplayerNetwork.inRoom, "room not created");
            var props = MultiplayerNetwork.room.CustomProperties;
            Assert.Equal(name, MultiplayerNetwork.room.Name);
            // bot_count goes through Convert.ToInt32 because the property's numeric type after the
            // trip is not fixed. creator_id is expected as the user id in text form.
            Assert.Equal(("TDM", true, 12, me.Id.ToString()), ((string)props["gm"], (bool)props["bots"], System.Convert.ToInt32(props["bot_count"]), (string)props["creator_id"]));
            Match.Leave();
        }

        [Fact]
        public void ServerListShowsThePublicRoomsAndJoinsOne()
        {
            MenuUi menu = MenuWithTdmPicked(out _);
            menu.browseServersButton.onClick.Invoke();
            ServerRow row = null;
            // The public room is found by its name text; both listed rooms come from the fixture's
            // servers, not from this test.
            MenuClient.Until(() => (row = menu.serversListContent.GetComponentsInChildren<ServerRow>().FirstOrDefault(r => r.roomNameText.text.Contains("tdm_public_sand_yards"))) != null, "public room not listed");
            Assert.Contains(menu.serversListContent.GetComponentsInChildren<ServerRow>(), r => r.roomNameText.text.Contains("Bomb Mode - Sand Yards 2"));
            row.joinButton.onClick.Invoke();
            MenuClient.Until(() => MultiplayerNetwork.inRoom, "public room not joined");
            Assert.Equal("tdm_public_sand_yards", MultiplayerNetwork.room.Name);
            Match.Leave();
        }

        [Fact]
        public void RunningMatchOffersReconnectAndIsAbandonedOnDisconnect()
        {
            User me = MenuClient.NewUser(fixture);
            // The active room is stored before the start, so the menu sees a running match from
            // its first status.
            me.ActiveMatchRoom = "tdm_public_sand_yards";
            Match.Start(fixture, me);
            MenuUi menu = MenuUi.Instance;
            // The reconnect controls must replace the Play controls, not appear beside them.
            MenuClient.Until(() => menu.reconnectButtonController.activeSelf && !menu.playButtonController.activeSelf, "reconnect not offered");
            menu.reconnectMatchButton.onClick.Invoke();
            MenuClient.Until(() => MultiplayerNetwork.inRoom, "match not rejoined");
            Assert.Equal("tdm_public_sand_yards", MultiplayerNetwork.room.Name);

            menu.disconnectMatchButton.onClick.Invoke();
            // Abandoning must also clear the stored active room on the server side; only then does
            // the Play button return.
            MenuClient.Until(() => !MultiplayerNetwork.inRoom && me.ActiveMatchRoom == "", "match not abandoned");
            Assert.True(menu.playButtonController.activeSelf);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RankedMatchStartsOnlyWhenBothAccept(bool accept)
        {
            MenuUi menu = MenuWithTdmPicked(out User me);
            // RankedGameTypes lives in the shared store, so finally removes it even when an
            // assertion fails, keeping later tests casual.
            fixture.Store.RankedGameTypes.Add("TDM");
            try
            {
                Peer other = Peer.Game(fixture, MenuClient.NewUser(fixture));
                other.Transport.StartMatchmaking("TDM", new JArray(new JObject { ["index"] = 0, ["name"] = "Sand Yards" }));
                other.WaitFor("matchmaking_response");
                menu.startMatchmakingButton.onClick.Invoke();
                // A ranked pairing sends match_found and waits for confirmation, not the immediate
                // start seen in the casual test.
                string matchId = (string)other.WaitFor("match_found")["matchId"];
                MenuClient.Until(() => menu.matchConfirmationPanel.activeSelf && menu.acceptMatchButton.gameObject.activeInHierarchy, "confirmation not shown");
                if (!accept)
                {
                    // The reject button has no field of its own, so it is found by name under the
                    // confirmation controller.
                    menu.confirmController.transform.Find("RejectMatchButton").GetComponent<Button>().onClick.Invoke();
                    other.WaitFor("opponent_rejected");
                    // After a rejection the menu must not fall back into searching.
                    Assert.False(Searching(menu));
                    return;
                }
                menu.acceptMatchButton.onClick.Invoke();
                other.WaitFor("opponent_accepted");
                // The other player accepts only after it has seen the menu's acceptance, so the
                // match starts only once both have accepted.
                other.Send(new JObject { ["type"] = "accept_match", ["matchId"] = matchId });
                MenuClient.Until(() => MultiplayerNetwork.inRoom && me.ActiveMatchRoom == matchId, "ranked match not joined");
                Assert.Equal(matchId, MultiplayerNetwork.room.Name);
                // Joining the ranked match also stores it as the active room, which offers
                // reconnect.
                Assert.True(menu.reconnectButtonController.activeSelf);
            }
            finally
            {
                fixture.Store.RankedGameTypes.Remove("TDM");
                Match.Leave();
            }
        }
    }
}
