// Chats from the main menu: the chat home with its cards, a private conversation with unread
// counts, and the clan and global chats, against the social socket and the chat scripts.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.Tests.Multiplayer;
using TallaFen.TS.Accounts;
using UnityEngine.UI;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    [Collection("Game")]
    public class ChatsTests
    {
        private readonly GameFixture fixture;

        public ChatsTests(GameFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        /// <summary>
        /// Collects the texts of the message items now under the chat container, in hierarchy
        /// order.
        /// </summary>
        private static string[] Shown(MenuUi menu) =>
            menu.chatMessageContainer.GetComponentsInChildren<MessageItem>().Select(m => m.messageText.text).ToArray();

        [Fact]
        public void PrivateMessageCountsAsUnreadUntilItsChatIsOpenedAndIsAnswered()
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out User me);
            User other = MenuClient.NewUser(fixture);
            // The peer is a second client on the social socket, signed in as the other user.
            Peer peer = Peer.Social(fixture, other);
            peer.Send(new JObject { ["type"] = "chat_private_send", ["toUserId"] = me.Id, ["content"] = "hi there" });
            // The private message must raise the unread badge to 1 before any chat is opened.
            MenuClient.Until(() => menu.messagesNotificationCountText.text == "1", "unread count not shown");

            menu.messagesButton.onClick.Invoke();
            PlayerCardItem card = null;
            // The card is captured inside the polling lambda, so the assertions below can use it
            // once it has appeared.
            MenuClient.Until(() => (card = menu.chatCardsContainer.GetComponentsInChildren<PlayerCardItem>().FirstOrDefault(c => c.playerId == other.Id)) != null, "chat card not shown");
            Assert.Equal("hi there", card.lastMessageText.text);
            card.GetComponent<Button>().onClick.Invoke();
            MenuClient.Until(() => Shown(menu).Contains("hi there"), "conversation not shown");
            // Either a badge reading 0 or a hidden badge counts as cleared.
            MenuClient.Until(() => menu.messagesNotificationCountText.text == "0" || !menu.messagesNotificationCountText.gameObject.activeSelf, "unread count not cleared");

            menu.chatInputField.text = "hello back";
            menu.chatSendButton.onClick.Invoke();
            // The answer must reach the peer as chat_private_message and be stored with both user
            // ids.
            peer.WaitFor("chat_private_message", m => (string)m["content"] == "hello back");
            Assert.Contains(fixture.Store.Chats, c => c.FromUserId == me.Id && c.ToUserId == other.Id && c.Content == "hello back");
            MenuClient.Until(() => Shown(menu).Contains("hello back"), "own message not shown");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClanAndGlobalChatsShowAndSendMessages(bool clanChat)
        {
            User me = MenuClient.NewUser(fixture), other = MenuClient.NewUser(fixture);
            // The clan exists before sign-in, and the clan id sent later is that of the clan owned
            // by me.
            if (clanChat)
                MenuClient.AddClan(fixture, me, other);
            MenuUi menu = MenuClient.SignedIn(fixture, me);
            Peer peer = Peer.Social(fixture, other);
            menu.messagesButton.onClick.Invoke();
            Button tab = clanChat ? menu.clanChatItemTabButton : menu.allChatTabButton;
            // The tab click is repeated on each poll until the private field currentChatTabIndex
            // reads 1 for the clan tab or 2 for the global tab.
            MenuClient.Until(() =>
            {
                tab.onClick.Invoke();
                return MenuClient.Get<int>(menu, "currentChatTabIndex") == (clanChat ? 1 : 2);
            }, "chat tab not opened");

            string theirs = "from " + other.Nickname, mine = "from " + me.Nickname;
            peer.Send(clanChat
                ? new JObject { ["type"] = "chat_clan_send", ["clanId"] = fixture.Store.Clans.Values.Single(c => c.OwnerId == me.Id).Id.ToString(), ["content"] = theirs }
                : new JObject { ["type"] = "chat_global_send", ["content"] = theirs });
            MenuClient.Until(() => Shown(menu).Contains(theirs), "other's message not shown");
            menu.chatInputField.text = mine;
            menu.chatSendButton.onClick.Invoke();
            peer.WaitFor(clanChat ? "chat_clan_message" : "chat_global_message", m => (string)m["content"] == mine);
            // Stored room messages have ToUserId 0 in both cases; a non-zero ClanId marks a clan
            // message and must be absent for a global one.
            Assert.Contains(fixture.Store.Chats, c => c.FromUserId == me.Id && c.Content == mine && c.ToUserId == 0 && (c.ClanId != 0) == clanChat);
            MenuClient.Until(() => Shown(menu).Contains(mine), "own message not shown");
        }
    }
}
