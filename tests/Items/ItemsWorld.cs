// A signed-in start of the program with the store's items, and what other players do on the market.
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.Items
{
    // The scenes' skin templates: 0 AK-47 "Redline" (Rare), 1 AK-47 "Frost" (Epic), 2 Knife "Fade" (Legendary), and the meow
    // collection's 4 Glock "Whiskers" (Rare), 5 AK-47 "Purr" (Epic), 6 Knife "Claw" (Legendary).
    internal static class ItemsWorld
    {
        public static User Start(GameFixture fixture, int gold, params int[] skinTemplates)
        {
            User user = NewUser(fixture, gold, skinTemplates);
            StartAs(fixture, user);
            return user;
        }

        public static User NewUser(GameFixture fixture, int gold, params int[] skinTemplates)
        {
            User user = fixture.Store.AddUser(Guid.NewGuid().ToString("N") + "@x.io", "pw", "P" + Guid.NewGuid().ToString("N").Substring(0, 8));
            user.Gold = gold;
            foreach (int t in skinTemplates)
            {
                fixture.Store.GiveSkin(user.Id, t);
            }
            return user;
        }

        /// <summary>Signs the user in and starts the game up to the main menu with its inventory and social socket.</summary>
        public static void StartAs(GameFixture fixture, User user)
        {
            SessionManager.SaveSession(user.Id, fixture.Store.CreateSession(user.Id), "manual");
            LoadingScript.ResetForNewLoadingScene();
            Host.Program.Start(false);
            // The menu's start ends by resetting the matchmaking timer text; the gold loads after the equipped skins.
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance != null && Inventory.instance.skinsLoaded && Inventory.instance.money == user.Gold
                && PlayerStatusManager.Instance?.webSocketClient?.IsReadyToSend == true && Menu.Instance?.passTimeText.text == "0:00", 20), "menu not up");
        }

        /// <summary>A click as the player makes it: after the menu's panel slide ends (clicks during a slide are ignored).</summary>
        public static void Click(Button button)
        {
            EngineLoop.RunUntil(() => !Menu.Instance.IsUiAnimating, 20);
            button.onClick.Invoke();
        }

        /// <summary>A request another player's client makes to the web backend (as that signed-in user).</summary>
        public static JObject Api(GameFixture fixture, User user, string path, JObject body)
        {
            using var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, fixture.Servers.HttpUrl + path)
            {
                Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json"),
            };
            request.Headers.Add("X-User-Id", user.Id.ToString());
            request.Headers.Add("Authorization", "Bearer " + fixture.Store.CreateSession(user.Id));
            return JObject.Parse(client.Send(request).Content.ReadAsStringAsync().Result);
        }

        /// <summary>Another player who lists one skin of this template at this price; returns the listing id.</summary>
        public static int OtherSellerLists(GameFixture fixture, int template, int price)
        {
            User seller = NewUser(fixture, 0, template);
            JObject reply = Api(fixture, seller, "/api/market/create_listing", new JObject { ["instance_id"] = seller.Skins[0].InstanceId, ["price_per_unit"] = price });
            return reply["listing_id"].Value<int>();
        }

        /// <summary>Clicks the row of the open item popup that reads this (untranslated) label.</summary>
        public static void Choose(string label)
        {
            InventoryItemPopupMenu popup = UnityEngine.Object.FindObjectsByType<InventoryItemPopupMenu>(FindObjectsSortMode.None).Single();
            popup.GetComponentsInChildren<Text>().Single(t => t.text == GameLocalization.Translate(label)).GetComponentInParent<Button>().onClick.Invoke();
        }

        public static T Find<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);
        }
    }
}
