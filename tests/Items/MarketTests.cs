/*
 * Exercises the marketplace tab against the shared store: listing other sellers' skins through the
 * HTTP API, buying with the server's funds check, selling from the inventory popup, cancelling
 * one's own listing, the history tabs and live market events. The constructor marks every listing
 * left by earlier tests as expired, taking the store's Sync lock while it does so. OpenMarket
 * opens the inventory, switches to the market tab and stores the InventoryController in panel.
 * OpenOffers clicks an item card and returns its seller offers, which later helpers and assertions
 * read through panel.
 */
using System.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Items;
using TallaFen.TS.Trading;
using TallaFen.TS.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace TallaFen.Tests.Items
{
    [Collection("Game")]
    public class MarketTests
    {
        private readonly GameFixture fixture;
        /// <summary>
        /// Set by OpenMarket, or directly by the selling test, before any of the panel's buttons
        /// are used.
        /// </summary>
        private InventoryController panel;

        public MarketTests(GameFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
            // Listings of earlier tests stay in the shared store; they are taken off the market.
            lock (fixture.Store.Sync)
            {
                // The lock keeps server threads from reading or changing the listings while they
                // are expired.
                foreach (Listing listing in fixture.Store.Listings.Values)
                {
                    listing.Status = "expired";
                }
            }
        }

        private TradeItemView[] OpenMarket()
        {
            panel = ItemsWorld.Find<InventoryController>();
            InventoryTests.OpenInventory();
            ItemsWorld.Click(panel.marketplaceItemButton);
            // A timeout here is not checked, so the test fails later at the first card it looks
            // for.
            EngineLoop.RunUntil(() => Cards().Length > 0, 20);
            return Cards();
        }

        private static TradeItemView[] Cards() => Object.FindObjectsByType<TradeItemView>(FindObjectsSortMode.None);

        private SaleRequest[] OpenOffers(string name)
        {
            Cards().Single(c => c.itemNameText.text == name).buyButton.onClick.Invoke();
            EngineLoop.RunUntil(() => Object.FindObjectsByType<SaleRequest>(FindObjectsSortMode.None).Length > 0, 20);
            // Offers are found by type across the whole scene, so the ones from a closed dialog
            // would also count.
            return Object.FindObjectsByType<SaleRequest>(FindObjectsSortMode.None);
        }

        [Fact]
        public void The_market_tab_lists_the_offers_on_sale_with_their_lowest_price()
        {
            ItemsWorld.OtherSellerLists(fixture, 1, 90);
            ItemsWorld.OtherSellerLists(fixture, 1, 70);
            ItemsWorld.Start(fixture, 0);
            TradeItemView frost = OpenMarket().Single(c => c.itemNameText.text == "AK-47 \"Frost\"");
            // Of the offers at 90 and 70, the card shows the lowest, 70, and the quantity counts
            // both.
            Assert.Equal(GoldMoney.FormatMarket(70), frost.priceText.text);
            Assert.True(EngineLoop.RunUntil(() => frost.quantityText.text == "2", 20));
        }

        [Fact]
        public void An_item_card_opens_the_sellers_offers_cheapest_first()
        {
            ItemsWorld.OtherSellerLists(fixture, 1, 90);
            ItemsWorld.OtherSellerLists(fixture, 1, 70);
            ItemsWorld.Start(fixture, 0);
            OpenMarket();
            SaleRequest[] offers = OpenOffers("AK-47 \"Frost\"");
            Assert.True(panel.marketplaceTradeDialog.activeSelf);
            // Offers are listed cheapest first: 70, then 90.
            Assert.Equal(new[] { GoldMoney.FormatMarket(70), GoldMoney.FormatMarket(90) }, offers.Select(o => o.priceText.text));
        }
    
        [Fact]
        public void An_item_opened_right_after_another_shows_its_own_offers()
        {
            ItemsWorld.OtherSellerLists(fixture, 1, 70);
            ItemsWorld.OtherSellerLists(fixture, 0, 50);
            ItemsWorld.Start(fixture, 0);
            OpenMarket();
            Cards().Single(c => c.itemNameText.text == "AK-47 \"Frost\"").buyButton.onClick.Invoke();
            // The Frost dialog is closed before its offers may have loaded.
            panel.tradeDialogCloseButton.onClick.Invoke();
            OpenOffers("AK-47 \"Redline\"");
            // Thirty frames let a late Frost reply arrive; only Redline's 50 offer may remain.
            EngineLoop.RunFrames(30);
            Assert.Equal(new[] { GoldMoney.FormatMarket(50) }, Object.FindObjectsByType<SaleRequest>(FindObjectsSortMode.None).Select(o => o.priceText.text));
        }

        [Fact]
        public void Buying_an_offer_passes_the_servers_funds_check_and_moves_skin_and_gold()
        {
            int listing = ItemsWorld.OtherSellerLists(fixture, 1, 70);
            User buyer = ItemsWorld.Start(fixture, 100);
            OpenMarket();
            SaleRequest offer = OpenOffers("AK-47 \"Frost\"").Single();
            Assert.Equal(GameLocalization.Translate("Купить"), offer.actionButtonText.text);
            offer.actionButton.onClick.Invoke();
            Assert.True(panel.createPurchaseBySaleController.activeSelf && panel.purchaseOrderButton.interactable);
            panel.purchaseOrderButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance.skinsInInventory.Values.Any(s => s.id == 1), 20));
            Assert.Equal(1, buyer.Skins.Single().TemplateId);
            // The buyer goes from 100 to 30, and the seller, who started at 0, receives the 70.
            Assert.Equal(30, buyer.Gold);
            Assert.Equal(70, fixture.Store.GetUser(fixture.Store.Listings[listing].SellerId).Gold);
            Assert.Equal("sold", fixture.Store.Listings[listing].Status);
        }

        [Fact]
        public void The_servers_funds_check_stops_a_buy_that_the_local_balance_allowed()
        {
            int listing = ItemsWorld.OtherSellerLists(fixture, 1, 70);
            User buyer = ItemsWorld.Start(fixture, 100);
            OpenMarket();
            OpenOffers("AK-47 \"Frost\"").Single().actionButton.onClick.Invoke();
            // The client already shows 100 and allows the buy; only the server's balance drops to
            // 20, below the price of 70.
            buyer.Gold = 20;
            panel.purchaseOrderButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => panel.purchaseNotEnoughFundsText.gameObject.activeSelf, 20));
            // The message shows the server's balance of 20, not the local 100.
            Assert.Contains(GoldMoney.FormatBalance(20), panel.purchaseNotEnoughFundsText.text);
            EngineLoop.RunFrames(10);
            Assert.Equal("active", fixture.Store.Listings[listing].Status);
            Assert.Empty(buyer.Skins);
            // After the refusal the listing stays active, no skin moves, and the button works
            // again.
            Assert.True(panel.purchaseOrderButton.interactable);
        }

        [Fact]
        public void Selling_a_skin_from_its_inventory_popup_lists_it_at_the_typed_price()
        {
            User seller = ItemsWorld.Start(fixture, 0, 0);
            panel = ItemsWorld.Find<InventoryController>();
            InventoryTests.OpenInventory().Single().ItemButton.onClick.Invoke();
            ItemsWorld.Choose("Продать");
            Assert.True(panel.marketplaceTradeDialog.activeSelf && panel.createSaleController.activeSelf);
            // The price is typed in gold with decimals; "1.25" is stored as 125.
            panel.createSalePriceInputField.text = "1.25";
            panel.createSaleConfirmButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance.skinsInInventory.Count == 0, 20));
            Listing listing = fixture.Store.Listings.Values.Single(l => l.SellerId == seller.Id);
            // ItemId holds the skin's template, 0 here.
            Assert.Equal((0, 125, "active"), (listing.ItemId, listing.Price, listing.Status));
            Assert.Empty(seller.Skins);
        }

        [Fact]
        public void Cancelling_my_own_offer_returns_the_skin()
        {
            User me = ItemsWorld.NewUser(fixture, 0, 0);
            // The listing is created through the API before the game starts, so the market already
            // has it when it loads.
            int listing = ItemsWorld.Api(fixture, me, "/api/market/create_listing", new JObject { ["instance_id"] = me.Skins[0].InstanceId, ["price_per_unit"] = 50 })["listing_id"].Value<int>();
            ItemsWorld.StartAs(fixture, me);
            OpenMarket();
            SaleRequest own = OpenOffers("AK-47 \"Redline\"").Single();
            Assert.Equal(GameLocalization.Translate("Отменить"), own.actionButtonText.text);
            own.actionButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance.skinsInInventory.Count == 1, 20));
            // Cancelling sets the status to cancelled and gives the skin back to its owner.
            Assert.Equal("cancelled", fixture.Store.Listings[listing].Status);
            Assert.Equal(0, me.Skins.Single().TemplateId);
        }

        [Fact]
        public void My_offers_and_my_sales_and_purchases_show_in_their_tabs()
        {
            // 200 gold and two skins, taken from Skins in the order given: mine[0] is the Redline
            // and mine[1] the Knife Fade.
            User me = ItemsWorld.NewUser(fixture, 200, 0, 2);
            User buyer = ItemsWorld.NewUser(fixture, 500);
            int[] mine = me.Skins.Select(s => s.InstanceId).ToArray();
            // The Redline listing at 50 stays open; the Fade at 80 is sold to buyer; and me buys
            // another seller's Frost at 30.
            ItemsWorld.Api(fixture, me, "/api/market/create_listing", new JObject { ["instance_id"] = mine[0], ["price_per_unit"] = 50 });
            int sold = ItemsWorld.Api(fixture, me, "/api/market/create_listing", new JObject { ["instance_id"] = mine[1], ["price_per_unit"] = 80 })["listing_id"].Value<int>();
            ItemsWorld.Api(fixture, buyer, "/api/market/buy_marketplace_item", new JObject { ["listing_id"] = sold, ["quantity"] = 1 });
            int bought = ItemsWorld.OtherSellerLists(fixture, 1, 30);
            ItemsWorld.Api(fixture, me, "/api/market/buy_marketplace_item", new JObject { ["listing_id"] = bought, ["quantity"] = 1 });
            ItemsWorld.StartAs(fixture, me);
            OpenMarket();
            ItemsWorld.Click(panel.openRequestsTabButton);
            Assert.True(EngineLoop.RunUntil(() => Rows<TradeItemView>(panel.openRequestsItemsContent).Length == 1, 20));
            Assert.Equal("AK-47 \"Redline\"", Rows<TradeItemView>(panel.openRequestsItemsContent)[0].itemNameText.text);
            ItemsWorld.Click(panel.closedRequestsTabButton);
            Assert.True(EngineLoop.RunUntil(() => Rows<ClosedRequestItem>(panel.closedRequestsItemsContent).Length == 1, 20));
            Assert.Equal("Knife \"Fade\"", Rows<ClosedRequestItem>(panel.closedRequestsItemsContent)[0].nameText.text);
            ItemsWorld.Click(panel.purchaseRequestsButton);
            // The purchases view reuses the closed-requests content, so the wait lasts until its
            // single row names the Frost.
            Assert.True(EngineLoop.RunUntil(() => Rows<ClosedRequestItem>(panel.closedRequestsItemsContent).SingleOrDefault()?.nameText.text == "AK-47 \"Frost\"", 20));
        }

        /// <summary>
        /// Only active children that carry T are kept, in child order, so pooled hidden rows are
        /// not counted.
        /// </summary>
        private static T[] Rows<T>(Transform content) where T : Component =>
            Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).GetComponent<T>()).Where(r => r != null && r.gameObject.activeSelf).ToArray();

        [Fact]
        public void A_live_market_event_adds_the_new_offer_and_its_log_to_the_open_item()
        {
            ItemsWorld.Start(fixture, 0);
            OpenMarket();
            // The Fade has no offers yet when its card is opened.
            Cards().Single(c => c.itemNameText.text == "Knife \"Fade\"").buyButton.onClick.Invoke();
            // The dialog's own load of the offers answers before the new offer comes (a later answer redraws the list).
            Assert.True(EngineLoop.RunUntil(() => !Start.Client.Field<bool>(panel, "sellerOffersFetchLoading"), 20));
            Assert.Empty(Object.FindObjectsByType<SaleRequest>(FindObjectsSortMode.None));
            // This listing is made through the API after the dialog is open, so only the live
            // market event can bring it in.
            ItemsWorld.OtherSellerLists(fixture, 2, 60);
            Assert.True(EngineLoop.RunUntil(() => Object.FindObjectsByType<SaleRequest>(FindObjectsSortMode.None).Length == 1, 20));
            Assert.Equal(GoldMoney.FormatMarket(60), Object.FindObjectsByType<SaleRequest>(FindObjectsSortMode.None)[0].priceText.text);
            // The same event adds exactly one trade log entry.
            Assert.Single(Object.FindObjectsByType<TradeLogEntry>(FindObjectsSortMode.None));
        }
    }
}
