// Friends from the main menu: find a player by id, send a request, the other side's answer as a live
// event, the friend's card and its popup menu, and incoming requests.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.Tests.Multiplayer;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    [Collection("Game")]
    public class FriendsTests
    {
        private readonly GameFixture fixture;

        public FriendsTests(GameFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        /// <summary>
        /// Returns the active card of this friend, or null when none is shown; cards that are not
        /// active in the hierarchy are ignored.
        /// </summary>
        private static FriendCard Card(int friendId) =>
            Object.FindObjectsByType<FriendCard>(FindObjectsSortMode.None).FirstOrDefault(c => c.FriendId == friendId && c.gameObject.activeInHierarchy);

        /// <summary>
        /// All active friend popup menus in the scene.
        /// </summary>
        private static FriendPopupMenu[] Popups() => Object.FindObjectsByType<FriendPopupMenu>(FindObjectsSortMode.None);

        [Fact]
        public void RefreshShowsAFriendshipMadeOnTheServer()
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out User me);
            User other = MenuClient.NewUser(fixture);
            // Both friend lists change under the store's lock, and the friendship is added in both
            // directions.
            lock (fixture.Store.Sync)
            {
                me.Friends.Add(other.Id);
                other.Friends.Add(me.Id);
            }
            // Nothing tells the menu of this change, so the test clicks the refresh button, found
            // by name under the FriendsController.
            Object.FindFirstObjectByType<FriendsController>().transform.Find("RefreshFriendsButton").GetComponent<Button>().onClick.Invoke();
            MenuClient.Until(() => Card(other.Id) != null, "friend not shown after the refresh");
        }

        [Fact]
        public void FoundPlayerBecomesAFriendAndIsRemovedFromTheCardMenu()
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out User me);
            User other = MenuClient.NewUser(fixture);
            Peer peer = Peer.Social(fixture, other);

            // The search takes the user id as text.
            menu.findFriendSearchInputField.text = other.Id.ToString();
            menu.findFriendSearchButton.onClick.Invoke();
            FindFriendRowView row = null;
            MenuClient.Until(() => (row = menu.findFriendsListContent.GetComponentInChildren<FindFriendRowView>()) != null, "player not found");
            Assert.Equal(other.Id, row.UserId);
            Assert.Equal(other.Nickname, row.nameText.text);
            row.primaryActionButton.onClick.Invoke();
            // The found row's primary action must send a friend request that reaches the store,
            // from me to the other user.
            MenuClient.Until(() => fixture.Store.FriendRequests.Any(r => r.FromUserId == me.Id && r.ToUserId == other.Id), "request not sent");

            // The other user accepts through the social socket, and the card must then appear with
            // no refresh.
            peer.Send(new JObject { ["type"] = "friend_respond", ["friendId"] = me.Id, ["status"] = "accepted" });
            FriendCard card = null;
            MenuClient.Until(() => (card = Card(other.Id)) != null, "friend card not shown");
            Assert.Equal(other.Nickname, card.nicknameText.text);

            // A click beside the card's popup closes it; the popup's last row removes the friend.
            card.viewProfileButton.onClick.Invoke();
            Assert.Single(Popups());
            menu.friendPopupBlocker.GetComponent<Button>().onClick.Invoke();
            // Closing requires both the popup to be gone and the blocker to be hidden.
            MenuClient.Until(() => Popups().Length == 0 && !menu.friendPopupBlocker.gameObject.activeSelf, "popup not closed");
            card.viewProfileButton.onClick.Invoke();
            Popups().Single().GetComponentsInChildren<Button>().Last(b => b.name.StartsWith("Row_")).onClick.Invoke();
            // Removal must clear the friendship in the store and remove the card from the menu.
            MenuClient.Until(() => !fixture.Store.AreFriends(me.Id, other.Id) && Card(other.Id) == null, "friend not removed");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RequestsTabAcceptsIncomingAndCancelsOutgoingRequests(bool outgoing)
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out User me);
            User other = MenuClient.NewUser(fixture);
            // For outgoing, the request is sent as me to the other user; otherwise it is sent as
            // the other user to me. The sender waits for the server's response before the menu is
            // checked.
            Peer sender = Peer.Social(fixture, outgoing ? me : other);
            sender.Send(new JObject { ["type"] = "friend_send_request", ["friendId"] = outgoing ? other.Id : me.Id });
            sender.WaitFor("friend_send_request_response");

            menu.requestsTabButton_Friends.onClick.Invoke();
            if (outgoing)
                menu.outgoingRequestsTabButton.onClick.Invoke();
            FindFriendRowView row = null;
            MenuClient.Until(() => (row = menu.requestsListContent.GetComponentsInChildren<FindFriendRowView>().FirstOrDefault(r => r.UserId == other.Id)) != null, "request row not shown");
            // The same primary button accepts an incoming request or cancels an outgoing one.
            row.primaryActionButton.onClick.Invoke();
            MenuClient.Until(() => fixture.Store.FriendRequests.All(r => r.ToUserId != other.Id && r.FromUserId != other.Id), "request not answered");
            // Only an accepted incoming request makes the two users friends.
            Assert.Equal(!outgoing, fixture.Store.AreFriends(me.Id, other.Id));
        }
    }
}
