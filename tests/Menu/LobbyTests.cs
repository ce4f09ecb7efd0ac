// The party lobby of the main menu over the social socket: create, invite, join from an invite,
// lobby chat, and the members following the leader's match start into one room.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.Tests.Gameplay;
using TallaFen.Tests.Multiplayer;
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    /// <summary>
    /// Drives the main menu's party lobby against the fixture's social server, with a Peer playing
    /// the other member over the social socket. In the first test, the menu's user leads: they
    /// create a public lobby, invite a friend from the friend card's popup, and exchange chat with
    /// them. In the second test, a Peer leads, and the menu's user accepts its invite from the
    /// dialog and then follows the leader's match start into a room named after the lobby. Every
    /// check waits by running frames through MenuClient.Until or Peer.WaitFor, because the server's
    /// answers arrive asynchronously.
    /// </summary>
    [Collection("Game")]
    public class LobbyTests
    {
        private readonly GameFixture fixture;

        public LobbyTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance for every test, so resetting the shared fixture here
            // starts each test from a fresh store and client.
            fixture.Reset();
        }

        /// <summary>
        /// Matches lobby rows by member id, so it turns true only once the menu has drawn a row for
        /// that user.
        /// </summary>
        private static bool HasMember(MenuUi menu, int userId) =>
            menu.lobbyMembersContent.GetComponentsInChildren<LobbyMember>().Any(m => m.GetMemberId() == userId);

        /// <summary>
        /// Matches the end of each row because a chat row carries more text before the message;
        /// callers include a leading space so only the whole message matches.
        /// </summary>
        private static bool ChatShows(MenuUi menu, string text) =>
            menu.lobbyChatMessagesContent.GetComponentsInChildren<Text>().Any(t => t.text.EndsWith(text));

        [Fact]
        public void LeaderCreatesTheLobbyInvitesAFriendFromTheFriendsCardAndTheyChat()
        {
            User me = MenuClient.NewUser(fixture), friend = MenuClient.NewUser(fixture);
            lock (fixture.Store.Sync)
            {
                me.Friends.Add(friend.Id);
                friend.Friends.Add(me.Id);
            }
            MenuUi menu = MenuClient.SignedIn(fixture, me);
            Peer peer = Peer.Social(fixture, friend);
            menu.createLobbyButton.onClick.Invoke();
            Assert.True(menu.lobbyTypeSelectDialog.activeSelf);
            menu.publicLobbyTypeButton.onClick.Invoke();
            MenuClient.Until(() => menu.lobbyController.activeInHierarchy && HasMember(menu, me.Id), "lobby not shown");
            // Single also asserts that exactly one stored lobby is led by this user.
            Lobby lobby = fixture.Store.Lobbies.Values.Single(l => l.LeaderId == me.Id);

            FriendCard card = null;
            // The lambda stores the card it finds so the test can click it after the wait ends.
            MenuClient.Until(() => (card = Object.FindObjectsByType<FriendCard>(FindObjectsSortMode.None).FirstOrDefault(c => c.FriendId == friend.Id)) != null, "friend card not shown");
            card.viewProfileButton.onClick.Invoke();
            // The invite entry is found by its label among the popup's texts, and the button above
            // that label is clicked.
            Object.FindObjectsByType<FriendPopupMenu>(FindObjectsSortMode.None).Single().GetComponentsInChildren<Text>()
                .Single(t => t.text == "Пригласить в лобби").GetComponentInParent<Button>().onClick.Invoke();
            // The friend's peer accepts only after the server has relayed an invite for this very
            // lobby.
            peer.WaitFor("lobby_invite", m => (string)m["lobbyId"] == lobby.Id);
            peer.Send(new JObject { ["type"] = "accept_invite", ["lobbyId"] = lobby.Id });
            MenuClient.Until(() => HasMember(menu, friend.Id), "invited friend not shown");

            menu.lobbyChatInputField.text = "ready?";
            menu.lobbyChatSendButton.onClick.Invoke();
            peer.WaitFor("lobby_message", m => (string)m["message"] == "ready?" && (int)m["userId"] == me.Id);
            peer.Send(new JObject { ["type"] = "send_lobby_message", ["message"] = "go", ["nickname"] = friend.Nickname });
            // Both messages must show: the menu's own message and the friend's, which reached the
            // menu only through the server.
            MenuClient.Until(() => ChatShows(menu, " go") && ChatShows(menu, " ready?"), "lobby chat not shown");
        }

        [Fact]
        public void InvitedPlayerJoinsAndFollowsTheLeaderIntoTheLobbysRoom()
        {
            User me = Match.Start(fixture);
            MenuUi menu = MenuUi.Instance;
            User leader = MenuClient.NewUser(fixture);
            Peer peer = Peer.Social(fixture, leader);
            peer.Send(new JObject { ["type"] = "create_lobby", ["lobbyType"] = "private" });
            // The lobby id comes from the server's answer and is later checked as the name of the
            // room the match starts in.
            string lobbyId = (string)peer.WaitFor("create_lobby_response")["lobbyId"];
            peer.Send(new JObject { ["type"] = "send_lobby_invite", ["lobbyId"] = lobbyId, ["targetUserId"] = me.Id });
            MenuClient.Until(() => menu.lobbyInviteDialog.activeSelf, "invite not shown");
            menu.lobbyInviteApplyButton.onClick.Invoke();
            // Accepting the invite must show both members, which proves the menu joined the
            // leader's lobby and did not start a new one.
            MenuClient.Until(() => HasMember(menu, me.Id) && HasMember(menu, leader.Id), "lobby not joined");

            peer.Send(new JObject { ["type"] = "update_lobby_status", ["gameMode"] = "TDM", ["map"] = "Sand Yards" });
            peer.Send(new JObject { ["type"] = "start_match" });
            // The menu itself joins no room here; only the leader's start_match, relayed by the
            // server, can move it in.
            MenuClient.Until(() => MultiplayerNetwork.inRoom, "lobby room not joined");
            Assert.Equal(lobbyId, MultiplayerNetwork.room.Name);
            Match.Leave();
        }
    }
}
