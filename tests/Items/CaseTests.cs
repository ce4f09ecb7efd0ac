/*
 * Covers cases from purchase to opening: a case bought on the shop tab costs 100 gold, shows in
 * the inventory grid under the server's instance id, and opens into a skin the server chooses,
 * while a spin wheel stops on that skin. Further tests check that a case the server no longer
 * holds stays in the grid, and that inspecting a case skin returns to the case dialog.
 * OpenHeldCase gives a fresh user case 0 in the store, starts as that user and clicks the only
 * inventory cell to open its dialog.
 */
using System.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Accounts;
using TallaFen.TS.Items;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.Items
{
    [Collection("Game")]
    public class CaseTests
    {
        private readonly GameFixture fixture;

        public CaseTests(GameFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Fact]
        public void A_case_bought_in_the_shop_tab_is_opened_from_the_grid_and_the_server_picks_the_skin()
        {
            // 150 gold; after the 100-gold case the server and the client must both show 50.
            User user = ItemsWorld.Start(fixture, 150);
            InventoryController panel = ItemsWorld.Find<InventoryController>();
            GoldPurchaseManager shop = ItemsWorld.Find<GoldPurchaseManager>();
            InventoryTests.OpenInventory();
            ItemsWorld.Click(panel.shopItemButton);
            // The shop tab has exactly one case card.
            Object.FindObjectsByType<CaseShopItemUI>(FindObjectsSortMode.None).Single().GetComponent<Button>().onClick.Invoke();
            ItemsWorld.Choose("Купить");
            shop.buyDialogConfirmButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance.casesInInventory.Count == 1, 20));
            Assert.Equal(50, user.Gold);
            Assert.Equal(50, Inventory.instance.money);
            // The client keeps the instance id that the server assigned to the case.
            Assert.Equal(user.Cases.Single().InstanceId, Inventory.instance.casesInInventory[0].instanceId);

            ItemsWorld.Click(panel.inventoryItemButton);
            EngineLoop.RunFrames(2);
            Object.FindObjectsByType<InventoryItemUI>(FindObjectsSortMode.None).Single().ItemButton.onClick.Invoke();
            shop.openCaseButton.onClick.Invoke();
            // The server picks the skin, so the test finds out which one only from user.Skins
            // afterwards.
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance.skinsInInventory.Count == 1, 20));
            Assert.Empty(user.Cases);
            Item dropped = user.Skins.Single();
            // skinsInInventory is keyed by instance id, and its entry's id is the template.
            Assert.Equal(dropped.TemplateId, Inventory.instance.skinsInInventory[dropped.InstanceId].id);
            Assert.Empty(Inventory.instance.casesInInventory);
            // The wheel spins and stops with the dropped skin's card at the middle of its window; then the dialog closes.
            Assert.True(shop.openCaseDialog.activeSelf);
            // The dialog closes when the wheel stops, so the card positions are read only after
            // that; the wait allows 30 tries.
            Assert.True(EngineLoop.RunUntil(() => !shop.openCaseDialog.activeSelf, 30));
            Transform window = shop.animatedContainer.transform.parent;
            // The middle card is the one whose x, in the window's local space, is less than half a
            // card width from the window's center.
            AnimatedSkinItemUI middle = Assert.Single(shop.animatedContainer.GetComponentsInChildren<AnimatedSkinItemUI>(),
                c => Mathf.Abs(window.InverseTransformPoint(c.transform.position).x) < ((RectTransform)c.transform).rect.width / 2);
            // Both skins of case 0 are AK-47s, so the prefix is fixed.
            Assert.Equal("AK-47 | " + Inventory.instance.skins[dropped.TemplateId].name, middle.skinNameText.text);
        }
    
        [Fact]
        public void A_case_the_server_no_longer_holds_stays_unopened()
        {
            GoldPurchaseManager shop = OpenHeldCase(out User user);
            // The server loses the case after the client has loaded it, so the open request is
            // refused.
            user.Cases.Clear();
            shop.openCaseButton.onClick.Invoke();
            // The button turns back on when the refused request ends; the local case stays and no
            // skin appears anywhere.
            Assert.True(EngineLoop.RunUntil(() => shop.openCaseButton.interactable, 20));
            Assert.Single(Inventory.instance.casesInInventory);
            Assert.Empty(Inventory.instance.skinsInInventory);
            Assert.Empty(user.Skins);
        }

        [Fact]
        public void A_skin_of_a_case_is_inspected_from_the_case_dialog_and_the_close_button_returns_to_it()
        {
            GoldPurchaseManager shop = OpenHeldCase(out _);
            CaseSkinItemUI[] skins = shop.caseSkinsListSetIncludeLayout.GetComponentsInChildren<CaseSkinItemUI>();
            // Sorting makes the check independent of the order the list lays out its cards.
            Assert.Equal(new[] { "AK-47 | Frost", "AK-47 | Redline" }, skins.Select(s => s.skinNameText.text).OrderBy(n => n));
            skins.Single(s => s.skinNameText.text == "AK-47 | Frost").inspectButton.onClick.Invoke();
            // InspectController.instance can be null until the Inspect scene has loaded, hence the
            // ?.
            Assert.True(EngineLoop.RunUntil(() => InspectController.instance?.skinNameText.text == "AK-47 \"Frost\"", 20));
            Assert.True(shop.isInspectingFromCase);
            shop.transform.Find("CloseCaseInspectButton").GetComponent<Button>().onClick.Invoke();
            // Closing unloads the Inspect scene and should leave the case dialog open.
            Assert.True(EngineLoop.RunUntil(() => !SceneManager.GetSceneByName("Inspect").isLoaded, 20));
            Assert.False(shop.isInspectingFromCase);
            Assert.True(shop.openCaseDialog.activeSelf);
        }

        /// <summary>A user who holds case 0 opens its dialog from the inventory.</summary>
        private GoldPurchaseManager OpenHeldCase(out User user)
        {
            user = ItemsWorld.NewUser(fixture, 0);
            fixture.Store.GiveCase(user.Id, 0);
            ItemsWorld.StartAs(fixture, user);
            InventoryTests.OpenInventory().Single().ItemButton.onClick.Invoke();
            return ItemsWorld.Find<GoldPurchaseManager>();
        }
    }
}
