// The account jobs of the main menu (profile, friends, ranks, payments, promo codes, deep links,
// the review prompt), reached through the client's start with a stored session.
using System.IO;
using System.Linq;
using SimpleFileBrowser;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Accounts;
using TallaFen.TS.Items;
using TallaFen.TS.Profile;
using TallaFen.TS.Ranks;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.Start
{
    /// <summary>
    /// Launches the client with a stored session for a fresh user and drives account features from
    /// the main menu. The cases cover profile edits, friend cards, backgrounds, ranks, paid orders,
    /// the rewarded-ad limit, promo codes, deep links and the review prompt. Results are checked
    /// both on screen and on the user records in the fixture's store, which the client's requests
    /// change. Tests write those records before launch under Store.Sync, and read them afterwards
    /// to see what reached the server side.
    /// </summary>
    [Collection("Game")]
    public class MenuTests
    {
        private readonly GameFixture fixture;
        /// <summary>
        /// A new user for each test case, so records in the shared store never collide between
        /// cases.
        /// </summary>
        private readonly User user;

        public MenuTests(GameFixture fixture)
        {
            this.fixture = fixture;
            Client.Reset(fixture);
            user = Client.NewUser(fixture);
        }

        /// <summary>
        /// Writes an 8×8 PNG under a random temp name. The extension only sets the file name, so a
        /// ".jpg" file still holds PNG bytes.
        /// </summary>
        private static string ImageFile(string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, new Texture2D(8, 8).EncodeToPNG());
            return path;
        }

        [Fact]
        public void OwnProfileEditsReachTheServer()
        {
            // Store writes take Sync so they do not race the store's own handling of requests.
            lock (fixture.Store.Sync)
                user.Xp = 2600;
            Client.LaunchInMenu(fixture, user);
            ProfileManager profile = ProfileManager.instance;
            // 2600 XP shows as level 2; the wait also proves the profile loaded before the edits
            // start.
            Assert.True(EngineLoop.RunUntil(() => profile.levelText.text == "уровень: 2", 20f));

            profile.profilePanel.transform.Find("ChangeNameButton").GetComponent<Button>().onClick.Invoke();
            profile.nameChangeInput.text = "Renamed" + user.Id;
            profile.applyNameButton.onClick.Invoke();
            profile.aboutMeInputField.text = "hello";
            // The button opens the file browser, and Choose then picks the temp image as a user
            // would.
            profile.selectImageButton.onClick.Invoke();
            Assert.True(FileBrowser.IsOpen);
            FileBrowser.Choose(ImageFile(".png"));
            // Adds 3000 XP on top of the 2600, for the 5600 checked below and level 3 in the
            // store.
            profile.AddExperience(3000);

            // Waits on the store rather than the screen: the level, the first avatar version and
            // the matching stored image URL show that the edits arrived before the field checks
            // run.
            Assert.True(EngineLoop.RunUntil(() => user.Level == 3 && user.AvatarVersion == 1
                && SessionManager.GetStoredString("ProfileImageUrl") == user.ProfileImage, 20f));
            Assert.Equal("Renamed" + user.Id, user.Nickname);
            Assert.Equal("hello", user.AboutMe);
            Assert.Equal(5600, user.Xp);
        }

        [Fact]
        public void FriendCardShowsTheFriendAndItsPopupOpensTheProfile()
        {
            var friend = Client.NewUser(fixture);
            lock (fixture.Store.Sync)
            {
                friend.Kills = 17;
                user.Friends.Add(friend.Id);
                friend.Friends.Add(user.Id);
            }
            // Bans the friend so the card's ban icon shows; the wait below needs both the card and
            // the icon.
            fixture.Store.SetBan(friend.Id, 1, "spam");
            Client.LaunchInMenu(fixture, user);
            FriendCard card = null;
            // The card is captured inside the condition, so after the wait it is the card of this
            // friend.
            Assert.True(EngineLoop.RunUntil(() => (card = Object.FindObjectsByType<FriendCard>(FindObjectsSortMode.None)
                .FirstOrDefault(c => c.FriendId == friend.Id)) != null && card.banIconImage.gameObject.activeSelf, 20f));
            Assert.Equal(friend.Nickname, card.nicknameText.text);

            card.viewProfileButton.onClick.Invoke();
            var popup = Object.FindObjectsByType<FriendPopupMenu>(FindObjectsSortMode.None).Single();
            // The popup entry is found by its label text, then its parent Button, because the
            // label is a child Text.
            popup.GetComponentsInChildren<Text>().Single(t => t.text == "Посмотреть профиль").GetComponentInParent<Button>().onClick.Invoke();
            ProfileController panel = Menu.Instance.profileController;
            // The kill count 17 set in the store shows that the friend's profile loaded into the
            // panel.
            Assert.True(EngineLoop.RunUntil(() => panel.killsText.text == "17", 20f));
            Assert.Equal(friend.Nickname, panel.playerProfileNicknameText.text);
            Assert.Equal(friend.Id.ToString(), panel.playerProfileIdText.text);

            // The return button must load the user's own profile back, shown by the user's
            // nickname.
            panel.transform.Find("ReturnToOwnProfileButton").GetComponent<Button>().onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => panel.playerProfileNicknameText.text == user.Nickname, 20f));
        }

        [Fact]
        public void ProfileAndMiniBackgroundsUploadAndRemove()
        {
            Client.LaunchInMenu(fixture, user);
            var backgrounds = Object.FindFirstObjectByType<ProfileBackgroundCustomizationController>();
            // The controller keeps its buttons private, so each is read by reflection before its
            // click.
            Client.Field<Button>(backgrounds, "openFonsDialogButton").onClick.Invoke();
            Assert.True(backgrounds.IsDialogOpen);
            Client.Field<Button>(backgrounds, "selectProfileFonButton").onClick.Invoke();
            FileBrowser.Choose(ImageFile(".png"));
            Assert.True(EngineLoop.RunUntil(() => user.ProfileBgOn, 20f));
            Client.Field<Button>(backgrounds, "selectMiniFonButton").onClick.Invoke();
            FileBrowser.Choose(ImageFile(".jpg"));
            Assert.True(EngineLoop.RunUntil(() => user.MiniBgOn, 20f));
            // The mini background was picked as a ".jpg" file, and its stored URL keeps that
            // extension.
            Assert.EndsWith(".jpg", user.MiniBgUrl);
            Client.Field<Button>(backgrounds, "removeProfileFonButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => !user.ProfileBgOn, 20f));
            // Removing the profile background must leave the mini background on.
            Assert.True(user.MiniBgOn);
        }

        [Fact]
        public void RanksFollowTheServersMmr()
        {
            lock (fixture.Store.Sync)
                (user.MmMmr, user.DuoMmr) = (1234, 2222);
            Client.LaunchInMenu(fixture, user);
            var ranks = Object.FindFirstObjectByType<RankManager>();
            Assert.True(EngineLoop.RunUntil(() => ranks.mmCurrentRankText.text == "Ваше звание: Серебро"
                && ranks.duoCurrentRankText.text == "Ваше звание: Платина", 20f));
            // An MMR of 1234 shows a maximum of 1300; after the raise to 1750, it shows 1800.
            Assert.Equal("Макс. MMR: 1300", ranks.mmMaxMMRText.text);
            // The duo value is also cached in PlayerPrefs.
            Assert.Equal(2222, PlayerPrefs.GetInt("DuoMMR"));

            lock (fixture.Store.Sync)
                user.MmMmr = 1750;
            // Reloads the MMR without a relaunch by running the manager's loader as a coroutine on
            // itself.
            ranks.StartCoroutine(ranks.LoadUserMMR(user.Id, false));
            Assert.True(EngineLoop.RunUntil(() => ranks.mmCurrentRankText.text == "Ваше звание: Золото", 20f));
            Assert.Equal("Макс. MMR: 1800", ranks.mmMaxMMRText.text);
        }

        [Theory]
        [InlineData("gold")]
        [InlineData("rubles")]
        public void BoughtCurrencyArrivesOnlyWhenThePaymentIsPaid(string orderType)
        {
            Client.LaunchInMenu(fixture, user);
            var shop = Object.FindFirstObjectByType<GoldPurchaseManager>();
            // A gold order uses the shop's confirm button; a rubles order first opens its own
            // dialog.
            if (orderType == "gold")
            {
                shop.confirmButton.onClick.Invoke();
            }
            else
            {
                shop.openRublesToDialog.onClick.Invoke();
                shop.rublesConfirmButton.onClick.Invoke();
            }
            Payment payment = null;
            // The payment must exist in the store for this user, and the client must have opened
            // its confirmation URL.
            Assert.True(EngineLoop.RunUntil(() => (payment = fixture.Store.Payments.Values.FirstOrDefault(p => p.UserId == user.Id)) != null
                && Application.LastOpenedUrl == payment.ConfirmationUrl, 20f));
            Assert.Equal(orderType, payment.OrderType);
            // Thirty frames with the payment still unpaid must credit neither currency.
            EngineLoop.RunFrames(30);
            Assert.Equal(0, Inventory.instance.money + Inventory.instance.rubles);

            // Once the store marks the payment paid, the client credits GoldAmount for gold or
            // Amount for rubles, both on screen and in the store.
            fixture.Store.MarkPaymentPaid(payment.Id);
            int bought = orderType == "gold" ? payment.GoldAmount : payment.Amount;
            Assert.True(EngineLoop.RunUntil(() => (orderType == "gold" ? Inventory.instance.money : Inventory.instance.rubles) == bought, 20f));
            Assert.Equal(bought, orderType == "gold" ? user.Gold : user.Rubles);
        }

        [Fact]
        public void RewardedAdShowsTheLimitAndPaysNothingWithoutAnAd()
        {
            // One claim made now leaves 4 of 5. The wait checks the colored 4 and 5 in the
            // remaining text.
            lock (fixture.Store.Sync)
                user.RewardedAdClaims.Add(System.DateTime.UtcNow);
            Client.LaunchInMenu(fixture, user);
            var shop = Object.FindFirstObjectByType<GoldPurchaseManager>();
            Assert.True(EngineLoop.RunUntil(() => shop.rewardedAdRemainingText.text.Contains(">4</color>/<color=#FFD700>5<"), 20f));
            Assert.StartsWith("Сброс лимита:", shop.rewardedAdResetText.text);
            // No ad is shown, so the click claims nothing: the claim count stays at 1 and gold
            // stays at 0.
            shop.watchRewardAdButton.onClick.Invoke();
            // Without an ad the button comes back once the server's limit is read again.
            Assert.True(EngineLoop.RunUntil(() => shop.watchRewardAdButton.interactable, 20f));
            Assert.Equal(1, user.RewardedAdClaims.Count);
            Assert.Equal(0, user.Gold);
        }

        [Fact]
        public void MeowCollectionTierIsBoughtAtTheServersPrice()
        {
            Client.LaunchInMenu(fixture, user);
            var meow = MeowCollectionDonationManager.FindInScene();
            meow.openRootPanelButton.onClick.Invoke();
            Assert.True(meow.panelRoot.activeSelf);
            // The price is filled from the server once the panel opens, before any purchase.
            Assert.True(EngineLoop.RunUntil(() => meow.priceText.text == "99 ₽", 20f));
            meow.purchaseButton.onClick.Invoke();
            Payment payment = null;
            Assert.True(EngineLoop.RunUntil(() => (payment = fixture.Store.Payments.Values.FirstOrDefault(p => p.UserId == user.Id)) != null
                && Application.LastOpenedUrl == payment.ConfirmationUrl, 20f));
            Assert.Equal("meow_collection_tier_1", payment.OrderType);
            // The purchase button stays off while the payment is pending.
            Assert.False(meow.purchaseButton.interactable);

            fixture.Store.MarkPaymentPaid(payment.Id);
            Assert.True(EngineLoop.RunUntil(() => meow.purchaseButtonText.text == "Куплено", 20f));
            // After payment, tier 1 of the collection is recorded on the user.
            Assert.Equal(1, user.CollectionTiers["meow_collection"]);
        }

        [Fact]
        public void PromoCodeGrantsItsRewardOnce()
        {
            string code = "GIFT" + user.Id;
            // The code holds the user's ID, so each case's code is unique in the shared store.
            fixture.Store.AddPromoCode(code, "money", "50", 0);
            Client.LaunchInMenu(fixture, user);
            // The code is entered twice. Both rounds end with 50 money and the button enabled
            // again, and the store holds 50 gold, so the second activation granted nothing.
            for (int i = 0; i < 2; i++)
            {
                Menu.Instance.promoCodeInput.text = code;
                Menu.Instance.promoCodeActivateButton.onClick.Invoke();
                Assert.True(EngineLoop.RunUntil(() => Inventory.instance.money == 50 && Menu.Instance.promoCodeActivateButton.interactable, 20f));
            }
            Assert.Equal(50, user.Gold);
        }

        [Theory]
        [InlineData("tacticalshooter://payment/success")]
        [InlineData("tacticalshooter://meow?tier=2")]
        public void DeepLinksOpenTheirPanels(string link)
        {
            Client.LaunchInMenu(fixture, user);
            // OpenDeepLink hands the link to the running client, as tapping a link does.
            Application.OpenDeepLink(link);
            if (link.Contains("payment"))
            {
                var inventory = Object.FindFirstObjectByType<InventoryController>();
                Assert.True(EngineLoop.RunUntil(() => inventory.goldCurrencyDialog.activeSelf, 20f));
            }
            else
            {
                var meow = MeowCollectionDonationManager.FindInScene();
                Assert.True(EngineLoop.RunUntil(() => meow.panelRoot.activeSelf, 20f));
                // Tier 2 cannot be bought yet, so the panel opens with the button showing the
                // unavailable text.
                Assert.Equal("Доступно после первого набора", meow.purchaseButtonText.text);
            }
        }

        [Fact]
        public void ReviewPromptOpensTheStorePageAndStops()
        {
            Client.LaunchInMenu(fixture, user);
            var review = Object.FindFirstObjectByType<ReviewPanelController>();
            // The panel is private and read by reflection; it shows by itself after the menu
            // starts.
            var panel = Client.Field<GameObject>(review, "panelRoot");
            Assert.True(EngineLoop.RunUntil(() => panel.activeSelf, 20f));
            var reviewButton = Client.Field<Button>(review, "reviewButton");
            // The review button stays off until a star is chosen.
            Assert.False(reviewButton.interactable);
            // Choosing a star enables the button. Its click hides the panel and opens the store
            // page.
            panel.transform.Find("ReviewStarsContainer/Star_4").GetComponent<Button>().onClick.Invoke();
            reviewButton.onClick.Invoke();
            Assert.False(panel.activeSelf);
            Assert.Equal("https://play.google.com/store/apps/details?id=com.Tallafen.TacticalShooter", Application.LastOpenedUrl);

            // A second launch with the same user: after 90 frames the panel must still be hidden,
            // so the prompt does not come back once used.
            Client.LaunchInMenu(fixture, user);
            panel = Client.Field<GameObject>(Object.FindFirstObjectByType<ReviewPanelController>(), "panelRoot");
            EngineLoop.RunFrames(90);
            Assert.False(panel.activeSelf);
        }
    }
}
