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

        private static FriendCard Card(int friendId) =>
            Object.FindObjectsByType<FriendCard>(FindObjectsSortMode.None).FirstOrDefault(c => c.FriendId == friendId && c.gameObject.activeInHierarchy);

        [Fact]
        public void FoundPlayerBecomesAFriendAndIsRemovedFromTheCardMenu()
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out User me);
            User other = MenuClient.NewUser(fixture);
            Peer peer = Peer.Social(fixture, other);

            menu.findFriendSearchInputField.text = other.Id.ToString();
            menu.findFriendSearchButton.onClick.Invoke();
            FindFriendRowView row = null;
            MenuClient.Until(() => (row = menu.findFriendsListContent.GetComponentInChildren<FindFriendRowView>()) != null, "player not found");
            Assert.Equal(other.Id, row.UserId);
            Assert.Equal(other.Nickname, row.nameText.text);
            row.primaryActionButton.onClick.Invoke();
            MenuClient.Until(() => fixture.Store.FriendRequests.Any(r => r.FromUserId == me.Id && r.ToUserId == other.Id), "request not sent");

            peer.Send(new JObject { ["type"] = "friend_respond", ["friendId"] = me.Id, ["status"] = "accepted" });
            FriendCard card = null;
            MenuClient.Until(() => (card = Card(other.Id)) != null, "friend card not shown");
            Assert.Equal(other.Nickname, card.nicknameText.text);

            menu.friendPopupMenuPrefab.row.gameObject.AddComponent<Button>();
            card.OnCardClicked();
            var popup = Object.FindObjectsByType<FriendPopupMenu>(FindObjectsSortMode.None).Single();
            popup.GetComponentsInChildren<Button>().Last(b => b.name.StartsWith("Row_")).onClick.Invoke();
            MenuClient.Until(() => !fixture.Store.AreFriends(me.Id, other.Id) && Card(other.Id) == null, "friend not removed");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RequestsTabAcceptsIncomingAndCancelsOutgoingRequests(bool outgoing)
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out User me);
            User other = MenuClient.NewUser(fixture);
            Peer sender = Peer.Social(fixture, outgoing ? me : other);
            sender.Send(new JObject { ["type"] = "friend_send_request", ["friendId"] = outgoing ? other.Id : me.Id });
            sender.WaitFor("friend_send_request_response");

            menu.requestsTabButton_Friends.onClick.Invoke();
            if (outgoing)
                menu.outgoingRequestsTabButton.onClick.Invoke();
            FindFriendRowView row = null;
            MenuClient.Until(() => (row = menu.requestsListContent.GetComponentsInChildren<FindFriendRowView>().FirstOrDefault(r => r.UserId == other.Id)) != null, "request row not shown");
            row.primaryActionButton.onClick.Invoke();
            MenuClient.Until(() => fixture.Store.FriendRequests.All(r => r.ToUserId != other.Id && r.FromUserId != other.Id), "request not answered");
            Assert.Equal(!outgoing, fixture.Store.AreFriends(me.Id, other.Id));
        }
    }
}
