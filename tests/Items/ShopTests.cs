/*
 * Drives the in-match shop of a solo bomb-mode room through its own UI buttons, then checks the
 * money, the inventory and the published loadout. Each test starts from a reset fixture in its
 * constructor and leaves the match in Dispose, so no room carries over to the next test. OpenShop
 * joins the room, picks the red team, sets the money and opens the shop. A tab is then chosen by
 * clicking its category button, and a weapon is bought by invoking its card's click.
 */
using System.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Match = TallaFen.Tests.Gameplay.Match;

namespace TallaFen.Tests.Items
{
    [Collection("Game")]
    public class ShopTests : System.IDisposable
    {
        private readonly GameFixture fixture;

        public ShopTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // Reset runs before every test, since xUnit builds a new instance of the class for
            // each test case.
            fixture.Reset();
        }

        /// <summary>
        /// xUnit calls Dispose after each test, so every test leaves its room even when an
        /// assertion failed.
        /// </summary>
        public void Dispose() => Match.Leave();

        /// <summary>A solo bomb-mode room in its warm-up (buying allowed), the shop opened by its HUD button's call.</summary>
        private (GameManager Gm, ShopMenu Shop, PlayerWeaponManager Weapons) OpenShop(int money)
        {
            GameManager gm = Match.Join(fixture, "BM");
            PlayerWeaponManager weapons = Match.ChooseTeam(red: true).GetComponent<PlayerWeaponManager>();
            // The money is set after joining and choosing a team, and before the shop opens, so
            // each purchase is checked against this amount.
            gm.PlayerMoney = money;
            ShopMenu.instance.OpenShop();
            EngineLoop.RunFrames(10);
            Assert.True(ShopMenu.instance.IsShopOpenForInput());
            return (gm, ShopMenu.instance, weapons);
        }

        /// <summary>The rifles' tab of the shop (the pistols' tab is the one open first).</summary>
        private static void RifleTab(ShopMenu shop)
        {
            // The category button is found by its translated label; Single fails the test if that
            // label is missing or appears twice.
            Enumerable.Range(0, shop.WeaponCategoriesContent.childCount).Select(i => shop.WeaponCategoriesContent.GetChild(i).GetComponent<Button>())
                .Single(b => b.GetComponent<Text>().text == GameLocalization.Translate("ВИНТОВКИ")).onClick.Invoke();
            EngineLoop.RunFrames(5);
        }

        /// <summary>The shop's card of this weapon of GameManager's table (a card shows the weapon's name).</summary>
        private static Button Card(ShopMenu shop, int weapon) =>
            Enumerable.Range(0, shop.WeaponItemsContent.childCount).Select(i => shop.WeaponItemsContent.GetChild(i))
                .Single(c => c.gameObject.activeSelf && c.GetComponent<Text>().text == GameManager.instance.AllGameWeapons[weapon].WeaponName).GetComponent<Button>();

        [Fact]
        public void Buying_a_rifle_spends_its_price_gives_it_and_publishes_the_loadout()
        {
            var (gm, shop, weapons) = OpenShop(16000);
            // The price comes from the game's own bomb-mode table, so the expected balance follows
            // any price change; a zero price would make the spend check prove nothing.
            int price = gm.GetBombModeWeaponPrice(Match.Rifle);
            Assert.True(price > 0);
            RifleTab(shop);
            Card(shop, Match.Rifle).onClick.Invoke();
            Assert.Equal(16000 - price, gm.PlayerMoney);
            Assert.True(weapons.HasWeapon(Match.Rifle));
            // The bought rifle's id is expected in the local player's custom property shopPrimary.
            Assert.Equal(Match.Rifle, MultiplayerNetwork.player.CustomProperties["shopPrimary"]);
        }
    
        [Theory]
        [InlineData(0, true)]
        [InlineData(-1, false)]
        public void A_weapon_is_bought_only_within_the_rounds_money(int moneyOverPrice, bool bought)
        {
            var (gm, shop, weapons) = OpenShop(16000);
            int price = gm.GetBombModeWeaponPrice(Match.Rifle);
            // With 0 over the price, the money is exactly the price and the buy goes through,
            // leaving 0. With -1 the player is one short, so nothing is bought and the balance
            // stays at price - 1.
            gm.PlayerMoney = price + moneyOverPrice;
            RifleTab(shop);
            Card(shop, Match.Rifle).onClick.Invoke();
            Assert.Equal(bought, weapons.HasWeapon(Match.Rifle));
            Assert.Equal(bought ? 0 : price - 1, gm.PlayerMoney);
        }

        [Fact]
        public void The_grenade_tab_sells_a_grenade_and_publishes_it()
        {
            var (gm, shop, weapons) = OpenShop(16000);
            Enumerable.Range(0, shop.WeaponCategoriesContent.childCount).Select(i => shop.WeaponCategoriesContent.GetChild(i).GetComponent<Button>())
                .Single(b => b.GetComponent<Text>().text == GameLocalization.Translate("ГРАНАТЫ")).onClick.Invoke();
            EngineLoop.RunFrames(5);
            Card(shop, Match.HeGrenade).onClick.Invoke();
            Assert.True(weapons.HasWeapon(Match.HeGrenade));
            Assert.Equal(16000 - gm.GetBombModeWeaponPrice(Match.HeGrenade), gm.PlayerMoney);
            // The grenade is published under its own key, shopGrenadeHE, rather than shopPrimary.
            Assert.Equal(Match.HeGrenade, MultiplayerNetwork.player.CustomProperties["shopGrenadeHE"]);
        }
    }
}
