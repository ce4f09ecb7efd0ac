// Notices of the main menu (the start's NoticeManager): the error notice a refused promo code shows,
// and the media author's card that a media player's badge opens.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.Tests.Start;
using TallaFen.TS.UI;
using TMPro;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    /// <summary>
    /// Checks NoticeManager notices raised from the main menu against the fixture's servers. The
    /// promo tests type a code and press activate, then wait for the error notice, identified by
    /// its promo title. They check the server's reason, that the button can be pressed again, and
    /// that no gold was paid. The media test finds an author through the friend search and opens
    /// their card from the badge, then compares the card's texts with the channel data stored for
    /// that author's URL.
    /// </summary>
    [Collection("Game")]
    public class NoticesTests
    {
        private readonly GameFixture fixture;

        public NoticesTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // Resets through the start's client helper, because these tests enter the menu with
            // Client.LaunchInMenu.
            Client.Reset(fixture);
        }

        [Theory]
        [InlineData(false, "Промокод не найден")]
        [InlineData(true, "Промокод уже активирован")]
        public void RefusedPromoCodeShowsTheServersReason(bool used, string reason)
        {
            User me = MenuClient.NewUser(fixture);
            string code = "CODE" + me.Id;
            // Only the used case stores the code. It is stored as already used by this user, so
            // the server refuses it as a repeat. In the other case the code does not exist at all.
            if (used)
            {
                fixture.Store.AddPromoCode(code, "money", "10", 0);
                fixture.Store.PromoCodes[code].UsedBy.Add(me.Id);
            }
            Client.LaunchInMenu(fixture, me);
            MenuUi.Instance.promoCodeInput.text = code;
            MenuUi.Instance.promoCodeActivateButton.onClick.Invoke();
            NoticeManager notices = NoticeManager.Instance;
            // The notice title is the marker that the server's answer arrived; the reason is
            // checked separately among the content texts.
            MenuClient.Until(() => notices.error_title_txt.text == "Промокод", "no notice shown");
            Assert.True(notices.error_content.activeSelf);
            Assert.Contains(notices.error_content.GetComponentsInChildren<TMP_Text>(), t => t.text == reason);
            // The stored code would pay money, so gold staying at 0 proves the refusal credited
            // nothing, in either case.
            Assert.Equal(0, me.Gold);
        }

        [Fact]
        public void OpeningTheClansWhileAPromoCodeIsSentStillShowsItsAnswer()
        {
            User me = MenuClient.NewUser(fixture);
            Client.LaunchInMenu(fixture, me);
            MenuUi.Instance.promoCodeInput.text = "CLAN" + me.Id;
            MenuUi.Instance.promoCodeActivateButton.onClick.Invoke();
            // The clans panel is opened before the answer comes, so the notice and the button's
            // state must survive the panel change.
            UnityEngine.Object.FindFirstObjectByType<MenuSidebarBindings>().ClanControllerButton.onClick.Invoke();
            NoticeManager notices = NoticeManager.Instance;
            MenuClient.Until(() => notices.error_title_txt.text == "Промокод", "no notice shown");
            // The activate button must be interactable again once the answer has come, even though
            // another panel was opened while it waited.
            Assert.True(MenuUi.Instance.promoCodeActivateButton.interactable);
        }

        [Fact]
        public void MediaBadgeOpensTheAuthorsCardFromTheChannelService()
        {
            User me = MenuClient.NewUser(fixture), author = MenuClient.NewUser(fixture);
            author.IsMedia = 1;
            author.MediaChannelUrl = "https://youtube.example/@" + author.Nickname;
            // The channel data is keyed by the author's URL, which the card is expected to look up
            // and show.
            fixture.Store.AddMediaChannel(author.MediaChannelUrl, new JObject
            {
                ["name"] = "Channel " + author.Nickname, ["platform"] = "YouTube", ["subscribers"] = 512, ["latest_title"] = "Clutch", ["is_live"] = true,
            });
            Client.LaunchInMenu(fixture, me);
            MenuUi menu = MenuUi.Instance;
            // Searching by the numeric id keeps other users out of the results, so the first row
            // is the author.
            menu.findFriendSearchInputField.text = author.Id.ToString();
            menu.findFriendSearchButton.onClick.Invoke();
            FindFriendRowView row = null;
            MenuClient.Until(() => (row = menu.findFriendsListContent.GetComponentInChildren<FindFriendRowView>()) != null, "author not found");
            row.authorBadgeButton.onClick.Invoke();

            NoticeManager notices = NoticeManager.Instance;
            MenuClient.Until(() => notices.mediaAuthorNameText.text == "Channel " + author.Nickname, "author card not filled");
            Assert.True(notices.mediaAuthorPanel.activeSelf);
            // The URL line is expected to show only the handle after the last slash, and the
            // platform and subscriber lines to carry their labels before the values.
            Assert.Equal(("Платформа: YouTube", "Подписчики: 512", "Clutch", "@" + author.Nickname),
                (notices.mediaAuthorPlatformText.text, notices.mediaAuthorSubscribersText.text, notices.mediaAuthorLatestTitleText.text, notices.mediaAuthorUrlText.text));
        }
    }
}
