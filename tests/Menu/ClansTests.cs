// Clans from the main menu: create and rename for gold, find a clan and join or apply, the admin's
// tools (applications, roles, kick, clan type, avatar, transfer) and leaving, against the clan scripts.
using System.IO;
using System.Linq;
using SimpleFileBrowser;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Clan;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    /// <summary>
    /// Tests in the "Game" collection share one GameFixture, and xUnit runs them one after another
    /// rather than in parallel.
    /// </summary>
    [Collection("Game")]
    public class ClansTests
    {
        private readonly GameFixture fixture;

        public ClansTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // Runs before every test, because xUnit builds a new instance per test.
            fixture.Reset();
        }

        /// <summary>
        /// Looked up on every use, inactive objects included, so it is found even while the clan
        /// panel is hidden.
        /// </summary>
        private static ClanController Clans => Object.FindFirstObjectByType<ClanController>(FindObjectsInactive.Include);

        /// <summary>Clicks the member's row in the clan's admin list.</summary>
        private static void Select(User member)
        {
            AdminPanelMemberItem row = null;
            // memberData.user_id is a string, hence the comparison against the id's ToString.
            MenuClient.Until(() => (row = Object.FindObjectsByType<AdminPanelMemberItem>(FindObjectsSortMode.None)
                .FirstOrDefault(r => r.memberData?.user_id == member.Id.ToString())) != null, "member's row not shown");
            // A row answers clicks from its first frame on.
            EngineLoop.RunFrames(1);
            // Selecting the row makes it the target of the promote, kick or transfer button
            // clicked next.
            row.selectButton.onClick.Invoke();
        }

        /// <summary>
        /// Takes the prefix plus 32 hex digits and cuts the result to length; Unique("Renamed", 12)
        /// keeps "Renamed" and 5 hex digits. A length above the prefix length plus 32 would throw.
        /// </summary>
        private static string Unique(string prefix, int length) => (prefix + System.Guid.NewGuid().ToString("N")).Substring(0, length);

        [Fact]
        public void ClanIsCreatedAndRenamedForGold()
        {
            User me = MenuClient.NewUser(fixture);
            // 1000 gold pays for the create and then the rename: 1000 → 500 → 0, as the two gold
            // checks show.
            me.Gold = 1000;
            MenuUi menu = MenuClient.SignedIn(fixture, me);
            ClanController clans = Clans;
            clans.createClanButton.onClick.Invoke();
            clans.tagField.text = Unique("A", 4);
            clans.nameClanField.text = Unique("Clan", 12);
            clans.actionClanButton.onClick.Invoke();
            Clan clan = null;
            // Both the store's clan owned by me and the menu's CurrentClanId (the id as a string)
            // must agree before the test goes on.
            MenuClient.Until(() => (clan = fixture.Store.Clans.Values.FirstOrDefault(c => c.OwnerId == me.Id)) != null
                && menu.CurrentClanId == clan.Id.ToString(), "clan not created");
            Assert.Equal(clans.tagField.text, clan.Tag);
            Assert.Equal(500, me.Gold);
            Assert.Equal("admin", menu.CurrentUserClanRole);

            // The clan name text carries a Button that opens the rename panel in the same create
            // controller.
            clans.clanNameText.GetComponent<Button>().onClick.Invoke();
            // The action button being interactable again marks the panel as ready for input.
            MenuClient.Until(() => clans.clanCreateController.activeSelf && clans.actionClanButton.interactable, "rename panel not opened");
            string name = Unique("Renamed", 12);
            clans.nameClanField.text = name;
            clans.actionClanButton.onClick.Invoke();
            // The panel closes only after a rename that succeeded.
            MenuClient.Until(() => clan.Name == name && !clans.clanCreateController.activeSelf, "clan not renamed");
            Assert.Equal(0, me.Gold);
        }

        [Fact]
        public void RenameToATakenNameShowsTheErrorAndCostsNoGold()
        {
            User me = MenuClient.NewUser(fixture);
            // 500 gold is what a rename cost in the test above, so a rename here is not held back
            // by gold.
            me.Gold = 500;
            Clan clan = MenuClient.AddClan(fixture, me), other = MenuClient.AddClan(fixture, MenuClient.NewUser(fixture));
            string name = clan.Name;
            MenuUi menu = MenuClient.SignedIn(fixture, me);
            MenuClient.Until(() => menu.CurrentClanId == clan.Id.ToString() && menu.CurrentUserClanRole == "admin", "membership not loaded");
            ClanController clans = Clans;
            clans.clanNameText.GetComponent<Button>().onClick.Invoke();
            MenuClient.Until(() => clans.clanCreateController.activeSelf && clans.actionClanButton.interactable, "rename panel not opened");
            // The other clan's name is taken, so the rename must be refused.
            clans.nameClanField.text = other.Name;
            clans.actionClanButton.onClick.Invoke();
            // The button turns interactable again when the request has finished, successful or
            // not.
            MenuClient.Until(() => clans.actionClanButton.interactable, "rename not finished");
            Assert.Equal("Клан с таким названием уже есть", clans.nameClanErrorText.text);
            Assert.True(clans.clanCreateController.activeSelf);
            // The refused rename leaves the panel open and takes no gold.
            Assert.Equal(500, me.Gold);

            // Without enough gold, a rename to an untaken name is undone.
            me.Gold = 100;
            clans.nameClanField.text = Unique("Renamed", 12);
            clans.actionClanButton.onClick.Invoke();
            MenuClient.Until(() => clans.actionClanButton.interactable, "rename not finished");
            // The clan's name in the store is unchanged with only 100 gold.
            Assert.Equal(name, clan.Name);
            Assert.Equal(100, me.Gold);
        }

        /// <summary>
        /// Each clan type maps to the join button text it must end with: open joins, application
        /// applies, closed refuses.
        /// </summary>
        [Theory]
        [InlineData("open", "Вы в клане")]
        [InlineData("application", "Заявка отправлена")]
        [InlineData("closed", "Закрыто")]
        public void FoundClanIsJoinedOrAppliedToByItsType(string type, string buttonText)
        {
            User owner = MenuClient.NewUser(fixture), me = MenuClient.NewUser(fixture);
            Clan clan = MenuClient.AddClan(fixture, owner);
            clan.Type = type;
            MenuUi menu = MenuClient.SignedIn(fixture, me);
            menu.findClanTabButton.onClick.Invoke();
            menu.searchFieldFindClan.text = clan.Tag;
            menu.searchClanButton.onClick.Invoke();
            ClanItem item = null;
            MenuClient.Until(() => (item = menu.clanListContentTarget.GetComponentsInChildren<ClanItem>().SingleOrDefault()) != null
                && item.clanNameText.text == clan.Name, "clan not found");

            // A closed clan's button can already be disabled, so the click is conditional; in
            // every case the text and disabled state are what is checked.
            if (item.joinOrApplyButton.interactable)
                item.joinOrApplyButton.onClick.Invoke();
            MenuClient.Until(() => item.joinOrApplyButtonText.text == buttonText && !item.joinOrApplyButton.interactable, "button not updated");
            // Only an open clan adds the player as a member, and only an application clan stores a
            // pending application; a closed clan does neither.
            Assert.Equal(type == "open", clan.Members.Any(m => m.UserId == me.Id));
            Assert.Equal(type == "application", fixture.Store.ClanApplications.Any(a => a.UserId == me.Id && a.ClanId == clan.Id && a.Status == "pending"));
            if (type == "open")
                MenuClient.Until(() => menu.CurrentClanId == clan.Id.ToString(), "membership not refreshed");
        }

        [Fact]
        public void AdminAcceptsRanksKicksRetypesAndHandsOverTheClanThenLeaves()
        {
            // a and b start as members and c only applies.
            User me = MenuClient.NewUser(fixture), a = MenuClient.NewUser(fixture), b = MenuClient.NewUser(fixture), c = MenuClient.NewUser(fixture);
            Clan clan = MenuClient.AddClan(fixture, me, a, b);
            lock (fixture.Store.Sync)
                fixture.Store.ClanApplications.Add(new StandIn.Servers.ClanApplication { Id = clan.Id, ClanId = clan.Id, UserId = c.Id, Status = "pending" });
            MenuUi menu = MenuClient.SignedIn(fixture, me);
            MenuClient.Until(() => menu.CurrentClanId == clan.Id.ToString() && menu.CurrentUserClanRole == "admin", "membership not loaded");
            ClanController clans = Clans;

            // The requests tab button is fetched by its field name through MenuClient.Get.
            MenuClient.Get<Button>(clans, "requestsTabButton").onClick.Invoke();
            ApplicationItem application = null;
            MenuClient.Until(() => (application = Object.FindObjectsByType<ApplicationItem>(FindObjectsSortMode.None).FirstOrDefault()) != null, "application not shown");
            application.acceptButton.onClick.Invoke();
            MenuClient.Until(() => clan.Members.Any(m => m.UserId == c.Id), "application not accepted");

            Select(a);
            // Promote acts on the member selected just before, here a.
            clans.promoteOfficerButton.onClick.Invoke();
            MenuClient.Until(() => clan.Members.Single(m => m.UserId == a.Id).Role == "officer", "role not changed");
            Select(b);
            clans.kickMemberButton.onClick.Invoke();
            MenuClient.Until(() => clan.Members.All(m => m.UserId != b.Id), "member not kicked");
            // The type must change both in the store and in the menu's CurrentClanType.
            clans.closedTypeButton.onClick.Invoke();
            MenuClient.Until(() => clan.Type == "closed" && menu.CurrentClanType == "closed", "type not changed");

            string image = Path.Combine(fixture.DataDir, "clan.png");
            // A blank 4×4 texture encoded as PNG gives the picker a real image file.
            File.WriteAllBytes(image, new Texture2D(4, 4).EncodeToPNG());
            clans.avatarChangeButton.onClick.Invoke();
            MenuClient.Until(() => FileBrowser.IsOpen, "image picker not opened");
            FileBrowser.Choose(image);
            // The upload counts as finished once the store's avatar URL ends in .png.
            MenuClient.Until(() => clan.AvatarUrl.EndsWith(".png"), "avatar not uploaded");

            Select(a);
            clans.transferAdminButton.onClick.Invoke();
            // The transfer goes to a, selected just before; the former owner then holds the
            // officer role.
            MenuClient.Until(() => clan.OwnerId == a.Id, "clan not handed over");
            Assert.Equal("officer", clan.Members.Single(m => m.UserId == me.Id).Role);
            // Opening the clan panel again reloads the membership with the new role.
            Object.FindFirstObjectByType<MenuSidebarBindings>().ClanControllerButton.onClick.Invoke();
            // The menu's own role updates only after that reload.
            MenuClient.Until(() => menu.CurrentUserClanRole == "officer", "own role not refreshed");
            clans.leaveClanButton.onClick.Invoke();
            // Leaving must remove the membership in the store and clear the menu's CurrentClanId.
            MenuClient.Until(() => clan.Members.All(m => m.UserId != me.Id) && string.IsNullOrEmpty(menu.CurrentClanId), "clan not left");
        }

        [Fact]
        public void ApplicationsLoadAgainAfterThePanelIsHiddenDuringALoad()
        {
            User me = MenuClient.NewUser(fixture), applicant = MenuClient.NewUser(fixture);
            Clan clan = MenuClient.AddClan(fixture, me);
            lock (fixture.Store.Sync)
                fixture.Store.ClanApplications.Add(new StandIn.Servers.ClanApplication { Id = clan.Id, ClanId = clan.Id, UserId = applicant.Id, Status = "pending" });
            MenuUi menu = MenuClient.SignedIn(fixture, me);
            MenuClient.Until(() => menu.CurrentClanId == clan.Id.ToString() && menu.CurrentUserClanRole == "admin", "membership not loaded");
            ClanController clans = Clans;
            Button requestsTab = MenuClient.Get<Button>(clans, "requestsTabButton");
            requestsTab.onClick.Invoke();
            // The clan panel is hidden while the applications load, then shown again.
            clans.gameObject.SetActive(false);
            clans.gameObject.SetActive(true);
            // A second click on the tab must start the load again and show the application.
            requestsTab.onClick.Invoke();
            MenuClient.Until(() => Object.FindObjectsByType<ApplicationItem>(FindObjectsSortMode.None).Any(), "applications not loaded again");
        }

        [Fact]
        public void ClanListPanelSearchesAndRefreshesFromTheServer()
        {
            User owner = MenuClient.NewUser(fixture);
            Clan clan = MenuClient.AddClan(fixture, owner);
            // The signed-in user is not needed here, so it is discarded.
            MenuClient.SignedIn(fixture, out _);
            var list = Object.FindFirstObjectByType<ClanListManager>();
            string[] Shown() => list.clanListContainer.GetComponentsInChildren<ClanItem>().Select(c => c.clanNameText.text).ToArray();
            // The tag is searched in lower case, so the match must ignore case.
            list.searchInputField.text = clan.Tag.ToLowerInvariant();
            list.searchButton.onClick.Invoke();
            // Exactly one result, the clan with that tag.
            MenuClient.Until(() => Shown().SequenceEqual(new[] { clan.Name }), "clan not found by its tag");

            Clan later = MenuClient.AddClan(fixture, MenuClient.NewUser(fixture));
            // The new clan's name contains the tag, so the search text still in the field matches
            // it.
            later.Name = "Also " + clan.Tag;
            list.refreshButton.onClick.Invoke();
            // Refresh must query the server again, since the second clan was added after the first
            // search.
            MenuClient.Until(() => Shown().Length == 2 && Shown().Contains(later.Name), "refresh did not show the new clan");
        }
    }
}
