/*
 * Covers the main menu's inventory from start-up to the cell popup: loading skins, gold and cases
 * from the server, showing the cached inventory on a later start before the server sync, equipping
 * and taking off a skin, clearing a skin's new marker, the balance label and its button, and tab
 * switching. OpenInventory clicks the sidebar button, waits two frames and returns the active grid
 * cells; the other item test classes call it too.
 */
using System.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Items;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TallaFen.Tests.Items
{
    [Collection("Game")]
    public class InventoryTests
    {
        private readonly GameFixture fixture;

        public InventoryTests(GameFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Fact]
        public void Start_loads_the_inventory_and_a_later_start_shows_its_cache_until_the_server_sync()
        {
            // 250 gold, skins of templates 0 and 2, and case 0.
            User user = ItemsWorld.NewUser(fixture, 250, 0, 2);
            fixture.Store.GiveCase(user.Id, 0);
            ItemsWorld.StartAs(fixture, user);
            // Sorted template ids, so the checks do not depend on the order of the dictionary.
            int[] Templates() => Inventory.instance.skinsInInventory.Values.Select(s => s.id).OrderBy(i => i).ToArray();
            Assert.Equal(new[] { 0, 2 }, Templates());
            Assert.Equal(250, Inventory.instance.money);
            Assert.Equal(user.Cases[0].InstanceId, Inventory.instance.casesInInventory.Single().instanceId);

            // A third skin is added to the store only, and then the main menu is loaded again.
            fixture.Store.GiveSkin(user.Id, 1);
            EngineLoop.Reset();
            SceneManager.LoadSceneNow("MainMenu");
            EngineLoop.RunFrames(1);
            // One frame after loading, the grid still shows the two cached skins; the third
            // appears only when the server sync runs.
            Assert.Equal(new[] { 0, 2 }, Templates());
            Assert.True(EngineLoop.RunUntil(() => Templates().Length == 3, 20));
        }

        [Fact]
        public void A_skin_cell_popup_equips_the_skin_and_then_takes_it_off()
        {
            // A knife's skin: its equip clears the other knives of the weapon table, whose ids have holes.
            User user = ItemsWorld.Start(fixture, 0, 2);
            // The equip is checked against this instance id under the knife's weapon id.
            int instanceId = user.Skins[0].InstanceId;
            InventoryItemUI cell = OpenInventory().Single();
            Assert.Equal("Knife \"Fade\"", cell.Skin_Name.text);
            cell.ItemButton.onClick.Invoke();
            ItemsWorld.Choose("Применить");
            // Equipped is keyed by the weapon id of template 2 and holds the instance id of the
            // skin worn.
            Assert.True(EngineLoop.RunUntil(() => user.Equipped.TryGetValue(Inventory.instance.skins[2].weapoID, out int id) && id == instanceId, 20));
            EngineLoop.RunFrames(2);
            Assert.True(cell.EquippedMarker.activeSelf);
            cell.ItemButton.onClick.Invoke();
            ItemsWorld.Choose("Снять");
            // Taking the skin off removes the entry, so the map ends up empty.
            Assert.True(EngineLoop.RunUntil(() => user.Equipped.Count == 0 && !cell.EquippedMarker.activeSelf, 20));
        }
    
        [Fact]
        public void A_new_skin_shows_its_marker_until_its_cell_is_clicked()
        {
            User user = ItemsWorld.Start(fixture, 0, 1);
            // A skin given by the store starts out as new.
            Assert.True(Inventory.instance.IsNewSkin(user.Skins[0].InstanceId));
            InventoryItemUI cell = OpenInventory().Single();
            Assert.True(cell.NewMarker.activeSelf);
            cell.ItemButton.onClick.Invoke();
            // The click clears the flag on the server too, not only the marker.
            Assert.True(EngineLoop.RunUntil(() => !user.Skins[0].IsNew, 20));
            Assert.False(cell.NewMarker.activeSelf);
        }

        [Fact]
        public void The_balance_label_shows_the_server_gold_and_its_button_opens_the_gold_shop()
        {
            User user = ItemsWorld.Start(fixture, 1234);
            MoneyManager money = ItemsWorld.Find<MoneyManager>();
            EngineLoop.RunFrames(1);
            // The label shows two decimals, so 1234 gold reads "1234.00".
            Assert.Equal("1234.00", money.moneyText.text);
            user.Gold = 99;
            // Only the server's gold is changed; the reload on the next line has to fetch it for
            // the label to show "99.00".
            Inventory.instance.StartCoroutine(Inventory.instance.LoadCurrencyFromServer());
            Assert.True(EngineLoop.RunUntil(() => money.moneyText.text == "99.00", 20));
            money.moneyButton.onClick.Invoke();
            InventoryController panel = ItemsWorld.Find<InventoryController>();
            Assert.True(panel.goldCurrencyDialog.activeSelf);
            // The gold shop opens inside the inventory root rather than as a separate screen.
            Assert.True(panel.inventoryRoot.activeSelf);
        }

        [Fact]
        public void The_inventory_panel_opens_on_its_grid_and_switches_tabs()
        {
            ItemsWorld.Start(fixture, 0, 0, 2);
            Assert.Equal(2, OpenInventory().Length);
            InventoryController panel = ItemsWorld.Find<InventoryController>();
            // The count label shows the two skins the user holds.
            Assert.Equal("2", panel.inventoryCountText.text);
            // Click waits for the panel slide to end, since clicks made during a slide are
            // ignored.
            ItemsWorld.Click(panel.shopItemButton);
            Assert.True(EngineLoop.RunUntil(() => panel.shopTab.activeSelf && !panel.inventoryTab.activeSelf, 20));
            ItemsWorld.Click(panel.marketplaceItemButton);
            Assert.True(EngineLoop.RunUntil(() => panel.marketplaceTab.activeSelf && !panel.shopTab.activeSelf, 20));
            ItemsWorld.Click(panel.inventoryItemButton);
            Assert.True(EngineLoop.RunUntil(() => panel.inventoryTab.activeSelf && !panel.marketplaceTab.activeSelf, 20));
        }

        /// <summary>The sidebar's inventory button, as the player clicks it; returns the grid's cells.</summary>
        internal static InventoryItemUI[] OpenInventory()
        {
            ItemsWorld.Find<MenuSidebarBindings>().InventoryControllerButton.onClick.Invoke();
            // Two frames give the grid time to build its cells; FindObjectsByType returns active
            // objects only.
            EngineLoop.RunFrames(2);
            return Object.FindObjectsByType<InventoryItemUI>(FindObjectsSortMode.None);
        }
    }
}
