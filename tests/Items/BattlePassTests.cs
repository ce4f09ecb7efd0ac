/*
 * Drives the battle pass panel of a started game against the fixture's store, one xUnit test per
 * case in the shared "Game" collection. Open builds or takes a store user, sets its stars, gold
 * pass and a finished daily_kills quest, then starts the game as that user and opens the pass
 * through the preview panel. The panel's private serialized fields are read by reflection through
 * Field, so renaming one of them in the panel class breaks these tests. Tests that change
 * BattlePassConfig take a deep clone first and put it back in finally, so later tests see the
 * config unchanged.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Items;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.Items
{
    [Collection("Game")]
    public class BattlePassTests
    {
        /// <summary>
        /// Shared by every test class in the collection; each test resets it in the constructor.
        /// </summary>
        private readonly GameFixture fixture;
        /// <summary>
        /// Set by Open; Field reads from panel, so it can only be used after Open has run.
        /// </summary>
        private BattlePassPreviewPanelUI preview;
        private BattlePassPanelController panel;

        public BattlePassTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // xUnit makes a new instance for each test, so this reset runs before every test.
            fixture.Reset();
        }

        /// <summary>A serialized field of the scene's battle pass panel (set by the scene file, private in the class).</summary>
        private T Field<T>(string name) =>
            (T)typeof(BattlePassPanelController).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);

        /// <summary>
        /// Passing a user lets a test give skins or equip them before the game starts; otherwise a
        /// fresh user with 0 gold is made.
        /// </summary>
        private User Open(int stars, bool goldPass = false, User user = null)
        {
            user ??= ItemsWorld.NewUser(fixture, 0);
            user.BattlePassStars = stars;
            user.HasGoldPass = goldPass;
            // A progress of 10 makes daily_kills claimable; the in-match test reads the same value
            // as "10/10".
            user.QuestProgress["daily_kills"] = 10;
            ItemsWorld.StartAs(fixture, user);
            preview = ItemsWorld.Find<BattlePassPreviewPanelUI>();
            panel = ItemsWorld.Find<BattlePassPanelController>();
            preview.OpenBattlePass();
            // The level is stars / 10 + 1 in integer division, so 37 stars waits for "4" and 52
            // stars for "6"; the wait fails after 20 tries.
            Assert.True(EngineLoop.RunUntil(() => preview.GoldPassUnlocked == goldPass && Field<Text>("currentLevelText").text == (stars / 10 + 1).ToString(), 20));
            return user;
        }

        [Fact]
        public void Opening_the_pass_shows_the_servers_level_and_reopening_refreshes_it()
        {
            User user = Open(37);
            Assert.True(panel.gameObject.activeSelf);
            // The remainder 37 % 10 = 7 is the progress within the level.
            Assert.Equal("7/10", Field<Text>("starsProgressText").text);
            Assert.Equal(50, Field<Transform>("levelsContent").childCount);
            // Only the store is changed, so the new level can appear only if reopening fetches
            // from the server again; 52 gives level 6 and progress 2/10.
            user.BattlePassStars = 52;
            preview.OpenBattlePass();
            Assert.True(EngineLoop.RunUntil(() => Field<Text>("currentLevelText").text == "6", 20));
            Assert.Equal("2/10", Field<Text>("starsProgressText").text);
        }

        [Fact]
        public void Claiming_a_completed_quest_adds_its_stars_once()
        {
            User user = Open(37);
            Field<Button>("tasksTabButton").onClick.Invoke();
            EngineLoop.RunFrames(3);
            // Both quest cards are on the tasks tab; event_matches has no progress, so it cannot
            // be claimed.
            BattlePassTaskItemUI[] cards = Object.FindObjectsByType<BattlePassTaskItemUI>(FindObjectsSortMode.None);
            Assert.Equal(2, cards.Length);
            Assert.False(cards.Single(c => c.name == "BattlePassQuest_event_matches").claimButton.interactable);
            BattlePassTaskItemUI kills = cards.Single(c => c.name == "BattlePassQuest_daily_kills");
            Assert.True(kills.claimButton.interactable);
            kills.claimButton.onClick.Invoke();
            // The claim adds 5 stars: 37 becomes 42, and 42 / 10 + 1 = 5.
            Assert.True(EngineLoop.RunUntil(() => Field<Text>("currentLevelText").text == "5", 20));
            Assert.Equal(42, user.BattlePassStars);
            Assert.Contains("daily_kills", user.QuestsClaimed);
            // The claim is recorded in QuestsClaimed and the button turns off, so the same stars
            // cannot be claimed a second time.
            Assert.False(kills.claimButton.interactable);
        }

        [Fact]
        public void A_skin_won_by_a_claimed_quest_leaves_the_equipped_skin_on()
        {
            User user = ItemsWorld.NewUser(fixture, 0, 0);
            user.Equipped[1] = user.Skins[0].InstanceId; // the AK-47 (weapon 1) wears its Redline
            // The clone is taken before the rule is inserted so that finally can put the original
            // config back.
            JObject catalog = (JObject)fixture.Store.BattlePassConfig.DeepClone();
            ((JArray)fixture.Store.BattlePassConfig["freeRewardRules"]).Insert(0, JObject.Parse("{ 'type': 'skin', 'level': 4, 'skinTemplateIds': [1] }"));
            try
            {
                Open(37, user: user);
                Field<Button>("tasksTabButton").onClick.Invoke();
                EngineLoop.RunFrames(3);
                Object.FindObjectsByType<BattlePassTaskItemUI>(FindObjectsSortMode.None).Single(c => c.name == "BattlePassQuest_daily_kills").claimButton.onClick.Invoke();
                // The user starts with one skin, so a count of 2 means the reward skin of template
                // 1 has arrived.
                Assert.True(EngineLoop.RunUntil(() => Inventory.instance.skinsInInventory.Count == 2, 20));
            }
            finally
            {
                // This runs even when an assertion fails, so later tests never see the extra
                // reward rule.
                fixture.Store.BattlePassConfig = catalog;
            }
            InventoryItemUI redline = InventoryTests.OpenInventory().Single(c => c.Skin_Name.text == "AK-47 \"Redline\"");
            // The new AK-47 skin must not take the equipped marker away from the Redline.
            Assert.True(EngineLoop.RunUntil(() => redline.EquippedMarker.activeSelf, 10));
        }

        [Fact]
        public void Buying_the_gold_pass_opens_an_unpaid_payment_and_unlocks_nothing()
        {
            User user = Open(37);
            Field<Button>("purchaseButton").onClick.Invoke();
            // Without a gold pass, the purchase button opens the gold pass offer.
            Assert.True(Field<GameObject>("goldPassPurchasePanel").activeSelf);
            Field<Button>("goldPassPurchaseButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => fixture.Store.Payments.Values.Any(p => p.UserId == user.Id), 20));
            Payment payment = fixture.Store.Payments.Values.Single(p => p.UserId == user.Id);
            // The payment is compared as one tuple of order type, product, amount 349 and status,
            // and it must still be pending.
            Assert.Equal(("battle_pass", "gold", 349, "pending"), (payment.OrderType, payment.ProductId, payment.Amount, payment.Status));
            // The client opens the payment's confirmation URL instead of granting anything itself.
            Assert.True(EngineLoop.RunUntil(() => Application.LastOpenedUrl == payment.ConfirmationUrl, 20));
            // The extra frames give any wrong unlock time to show before the two checks below.
            EngineLoop.RunFrames(10);
            Assert.False(user.HasGoldPass);
            Assert.False(preview.GoldPassUnlocked);
        }

        [Fact]
        public void A_gold_pass_owner_buys_levels_from_the_level_dialog_as_an_unpaid_payment()
        {
            // With a gold pass, the same purchase button opens the level dialog instead.
            User user = Open(37, true);
            Field<Button>("purchaseButton").onClick.Invoke();
            LevelCurrencyDialog dialog = ItemsWorld.Find<LevelCurrencyDialog>();
            LevelPackItem[] packs = dialog.GetComponentsInChildren<LevelPackItem>();
            Assert.Equal(4, packs.Length);
            // The second of the four packs is the one the server records as levels_5 at 199.
            packs[1].GetComponentsInChildren<Button>().Single().onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => fixture.Store.Payments.Values.Any(p => p.UserId == user.Id), 20));
            Payment payment = fixture.Store.Payments.Values.Single(p => p.UserId == user.Id);
            Assert.Equal(("levels_5", 199, "pending"), (payment.ProductId, payment.Amount, payment.Status));
            // The stars stay at 37 while the payment is pending.
            Assert.Equal(37, user.BattlePassStars);
        }

        [Fact]
        public void A_skin_reward_previews_its_skin_by_name_and_rarity()
        {
            // The clone keeps the original config for the finally block; the inserted rule puts
            // template 2 (Knife "Fade") on level 5.
            JObject catalog = (JObject)fixture.Store.BattlePassConfig.DeepClone();
            ((JArray)fixture.Store.BattlePassConfig["freeRewardRules"]).Insert(0, JObject.Parse("{ 'type': 'skin', 'level': 5, 'skinTemplateIds': [2] }"));
            try
            {
                Open(37);
            }
            finally
            {
                // The config can be restored right after Open because the panel has already loaded
                // the changed rules.
                fixture.Store.BattlePassConfig = catalog;
            }
            // Index 4 is the fifth row, which is level 5 when the rows run from level 1.
            BattlePassItemUI level5 = Field<Transform>("levelsContent").GetComponentsInChildren<BattlePassItemUI>()[4];
            ((Button)typeof(BattlePassItemUI).GetField("freeRewardButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(level5)).onClick.Invoke();
            EngineLoop.RunFrames(3);
            Assert.Equal("Legendary", Field<Text>("rarityText").text);
            Assert.Contains("Fade", Field<Text>("rewardNameText").text);
            // The preview model must use the very texture object of template 2, not merely one
            // that matches it.
            Assert.Same(Inventory.instance.skins[2].skinTexture, Field<GameObject>("previewModel").GetComponentInChildren<MeshRenderer>().sharedMaterial.mainTexture);
        }

        [Fact]
        public void The_pause_menus_main_button_shows_the_in_match_quest_list_with_server_progress_and_Escape_closes_them()
        {
            // No Open here: this path goes through the in-match pause menu, not the main menu.
            User user = ItemsWorld.NewUser(fixture, 0);
            user.QuestProgress["daily_kills"] = 10;
            try
            {
                // Leave in finally ends the match even when an assertion fails.
                Gameplay.Match.Join(fixture, "TDM", user: user);
                InGameUI.InMatch.PressPause();
                PauseMenuPanelBindings pause = InGameUI.InMatch.Find<PauseMenuPanelBindings>();
                Assert.False(pause.BattlePassPanel.activeInHierarchy);
                pause.MainPauseButton.onClick.Invoke();
                Assert.True(pause.BattlePassPanel.activeInHierarchy);
                // The list is found again on each call, so the check at the end sees that the rows
                // are gone.
                BattlePassTaskItemUI[] Shown() => ItemsWorld.Find<BattlePassInGameQuestListUI>().GetComponentsInChildren<BattlePassTaskItemUI>();
                Assert.True(EngineLoop.RunUntil(() => Shown().Any(c => c.progressText.text == "10/10"), 20));
                // Escape again closes the pause with its panels.
                InGameUI.InMatch.PressPause();
                Assert.False(TallaFen.TS.UI.InGameUI.instance.Paused);
                // Joining the names of the panels that are still active gives "" only when all are
                // closed, and a failure shows which ones stayed open.
                Assert.Equal("", string.Join(",", new[] { pause.SidebarRoot, pause.MainPanel, pause.BattlePassPanel }.Where(p => p.activeInHierarchy).Select(p => p.name)));
                Assert.Empty(Shown());
            }
            finally
            {
                Gameplay.Match.Leave();
            }
        }
    }
}
