// What the menu scene's asset fields hold in the game (skin, weapon and case tables), and a signed-in start.
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.Items
{
    internal static class ItemsWorld
    {
        // Skin templates: 0 AK-47 "Redline" (Rare), 1 AK-47 "Frost" (Epic), 2 Karambit "Fade" (Legendary). Case 0 "Alpha" drops 0 or 1.
        public static SkinDefinition[] Skins;
        public static global::CaseDefinition[] Cases;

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
            WeaponDefinition ak = Weapon(0, "AK-47", WeaponClass.Rifle), knife = Weapon(1, "Karambit", WeaponClass.Knife);
            Skins = new[] { Skin(0, ak, "Redline", Rarity.Rare), Skin(1, ak, "Frost", Rarity.Epic), Skin(2, knife, "Fade", Rarity.Legendary) };
            var alpha = ScriptableObject.CreateInstance<global::CaseDefinition>();
            alpha.caseId = 0;
            alpha.caseData = new Case { name = "Alpha", price = 100, rarity = Rarity.Rare };
            alpha.skinAssets = new[] { Skins[0], Skins[1] };
            Cases = new[] { alpha };
            fixture.Store.AddCaseDefinition(0, 100, 0, 0, 1);
            SessionManager.SaveSession(user.Id, fixture.Store.CreateSession(user.Id), "manual");
            SceneManager.sceneLoaded -= GiveAssets;
            SceneManager.sceneLoaded += GiveAssets;
            LoadingScript.ResetForNewLoadingScene();
            Host.Program.Start(false);
            // The menu's start ends by resetting the matchmaking timer text.
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance != null && Inventory.instance.skinsLoaded
                && PlayerStatusManager.Instance?.webSocketClient?.IsReadyToSend == true && Menu.Instance?.passTimeText.text == "0:00", 10), "menu not up");
        }

        private static void GiveAssets(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "MainMenu" && Inventory.instance != null)
            {
                Inventory.instance.skinAssets = Skins;
                Inventory.instance.caseAssets = Cases;
                Inventory.instance.RebuildRuntimeSkinTable();
                Inventory.instance.RebuildRuntimeCaseTable();
                // The popup's row template is a labelled button in the scene file.
                RectTransform row = Find<InventoryController>().inventoryItemPopupMenuPrefab.GetComponent<InventoryItemPopupMenu>().row;
                row.gameObject.AddComponent<Button>();
                new GameObject("Label").AddComponent<Text>().transform.SetParent(row, false);
            }
        }

        private static WeaponDefinition Weapon(int id, string name, WeaponClass type)
        {
            var w = ScriptableObject.CreateInstance<WeaponDefinition>();
            w.weaponId = id;
            GameObject model = SceneBuilder.Prefab(name, typeof(MeshFilter), typeof(MeshRenderer));
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            w.weapon = new Weapon { WeaponName = name, WeaponType = type, ThirdPersonPrefab = model };
            return w;
        }

        private static SkinDefinition Skin(int id, WeaponDefinition weapon, string name, Rarity rarity)
        {
            var s = ScriptableObject.CreateInstance<SkinDefinition>();
            s.skinId = id;
            s.weapon = weapon;
            s.skin = new Skin { name = name, rarity = rarity, canBeSold = true };
            return s;
        }

        /// <summary>A click as the player makes it: after the menu's panel slide ends (clicks during a slide are ignored).</summary>
        public static void Click(Button button)
        {
            EngineLoop.RunUntil(() => !Menu.Instance.IsUiAnimating, 3);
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
