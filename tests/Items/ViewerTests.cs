/*
 * Checks how skins are shown outside a match: the inspect scene opened from a skin's popup, the
 * meow collection's turning preview, the end-of-match reward rows, the mapping of server rarity
 * names, and the maps generated from a skin's albedo. Drag is the shared input helper. It installs
 * a fresh virtual mouse, presses it, moves it in four equal steps and releases it, running engine
 * frames between steps so the scripts see each input.
 */
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Items;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace TallaFen.Tests.Items
{
    [Collection("Game")]
    public class ViewerTests
    {
        private readonly GameFixture fixture;

        public ViewerTests(GameFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Fact]
        public void Inspecting_a_skin_from_its_popup_shows_it_in_the_inspect_scene_until_back()
        {
            ItemsWorld.Start(fixture, 0, 0);
            InventoryTests.OpenInventory().Single().ItemButton.onClick.Invoke();
            ItemsWorld.Choose("Осмотреть");
            // The inspect scene is loaded separately, so the test polls, with a limit of 20, until
            // its controller exists.
            Assert.True(EngineLoop.RunUntil(() => InspectController.instance != null, 20));
            InspectController inspect = InspectController.instance;
            Assert.Equal("AK-47 \"Redline\"", inspect.skinNameText.text);
            Assert.Equal("Rare", inspect.skinRarityText.text);
            // The model is the scene's one transform whose name starts with InspectWeapon_, then
            // the rifle's id, then an underscore; Single fails if none or several match.
            Transform model = SceneManager.GetSceneByName("Inspect").GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>())
                .Single(t => t.name.StartsWith("InspectWeapon_" + Host.Scenes.Rifle + "_"));
            // The model's material must hold the very texture object of the user's first skin, as
            // Assert.Same checks references.
            Assert.Same(Inventory.instance.skins[0].skinTexture, model.GetComponentInChildren<MeshRenderer>().sharedMaterial.mainTexture);
            // Once its opening turn is over, a mouse drag across the model (at the screen's centre) turns it.
            EngineLoop.RunFrames(40);
            Quaternion before = model.rotation;
            Drag(new Vector2(Screen.width / 2f, Screen.height / 2f), new Vector2(120f, 0f));
            // The turn is measured as the angle between the forward vectors before and after; more
            // than 5 degrees counts as turned.
            Assert.True(Vector3.Angle(before * Vector3.forward, model.rotation * Vector3.forward) > 5f, "the model did not turn");
            inspect.backButton.onClick.Invoke();
            // Back must unload the Inspect scene, not only hide its controls.
            Assert.True(EngineLoop.RunUntil(() => !SceneManager.GetSceneByName("Inspect").isLoaded, 20));
        }
    
        /// <summary>The user presses the mouse at a point, drags it by the offset and lets go.</summary>
        internal static void Drag(Vector2 from, Vector2 by)
        {
            // A new virtual mouse serves as the current mouse for the drag and is cleared at the
            // end, so later code sees no mouse.
            Mouse mouse = Mouse.current = new Mouse();
            mouse.MoveTo(from);
            mouse.Press(mouse.leftButton);
            // Two frames after the press let the scripts see the button down before any movement.
            EngineLoop.RunFrames(2);
            for (int step = 1; step <= 4; step++)
            {
                // Each step moves a quarter of the offset from the start point. For by = (120, 0)
                // the pointer passes x + 30, + 60, + 90 and + 120, with one frame after each.
                mouse.MoveTo(from + by * (step / 4f));
                EngineLoop.RunFrames(1);
            }
            mouse.Release(mouse.leftButton);
            EngineLoop.RunFrames(1);
            Mouse.current = null;
        }

        [Fact]
        public void The_meow_collection_previews_its_tiers_skin_which_a_drag_turns()
        {
            ItemsWorld.Start(fixture, 0);
            var meow = MeowCollectionDonationManager.FindInScene();
            meow.openRootPanelButton.onClick.Invoke();
            EngineLoop.RunFrames(3);
            // The first tier's skin: its name, and its weapon's model painted with it.
            Assert.Equal("Glock \"Whiskers\"", meow.skinNameText.text);
            // The preview model is the one renderer whose material shares the texture of the fifth
            // inventory skin; Single fails unless exactly one matches.
            Transform model = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
                .Single(r => r.sharedMaterial?.mainTexture == Inventory.instance.skins[4].skinTexture).transform;
            Quaternion before = model.rotation;
            Drag(meow.skinPreviewImage.rectTransform.position, new Vector2(120f, 0f));
            // The preview must turn by more than 20 degrees, a stricter bound than the inspect
            // test's 5.
            Assert.True(Vector3.Angle(before * Vector3.forward, model.rotation * Vector3.forward) > 20f, "the preview did not turn");
        }

        [Fact]
        public void End_of_match_reward_rows_show_each_reward_and_colour_only_skins()
        {
            SceneManager.LoadSceneNow("InGameUICanvas");
            EndGameResultsPanel panel = ItemsWorld.Find<EndGameResultsPanel>();
            panel.SetMatchRewards(new List<MatchRewardEntry>
            {
                new MatchRewardEntry { userId = 1, nickname = "Bob [TAG]", rewardType = "skin", nameText = "AK-47 \"Frost\"", rarity = "Arcane" },
                new MatchRewardEntry { userId = 2, nickname = "Ann", rewardType = "gold", nameText = "+10", amount = 10 },
            });
            // The reward rows are looked for only after the results button is clicked, and the
            // test waits until exactly two exist.
            panel.resultsButton.onClick.Invoke();
            RewardItemView[] Rows() => panel.rewardCardsContainer.GetComponentsInChildren<RewardItemView>();
            Assert.True(EngineLoop.RunUntil(() => Rows().Length == 2, 20));
            // The nickname "Bob [TAG]" is expected to show as "Bob", so the rows are matched by
            // the nickname with the bracketed tag dropped.
            RewardItemView skin = Rows().Single(r => r.nicknameText.text == "Bob"), gold = Rows().Single(r => r.nicknameText.text == "Ann");
            Assert.Equal("AK-47 \"Frost\"", skin.nameText.text);
            Assert.True(skin.colorPanel.gameObject.activeSelf);
            Assert.Equal(RarityColors.Arkane, skin.colorPanel.color);
            // The gold reward keeps its colour panel hidden, while the skin reward shows its
            // rarity colour.
            Assert.False(gold.colorPanel.gameObject.activeSelf);
        }

        [Theory]
        [InlineData("arcane", Rarity.Arkane, 5, 0.9f, 0.15f, 0.15f)]
        [InlineData("Legendary", Rarity.Legendary, 6, 1f, 0.8f, 0.2f)]
        [InlineData("epic", Rarity.Epic, 4, 0.7f, 0.2f, 1f)]
        [InlineData("", Rarity.Common, 1, 0.7f, 0.7f, 0.7f)]
        [InlineData("Mythic", Rarity.Common, 1, 0.7f, 0.7f, 0.7f)]
        public void A_server_rarity_name_maps_to_its_rarity_colour_and_rank(string name, Rarity rarity, int rank, float r, float g, float b)
        {
            // Case does not matter, as "arcane" and "epic" both parse. An empty or unknown name
            // such as "Mythic" falls back to Common, with rank 1 and the grey 0.7, 0.7, 0.7.
            Rarity parsed = new MatchRewardEntry { rarity = name }.GetRarity();
            Assert.Equal(rarity, parsed);
            Assert.Equal(rank, RarityColors.SortRank(parsed));
            Assert.Equal(new Color(r, g, b, 1f), EndGameUiUtil.GetRarityColor(parsed));
        }

        [Theory]
        [InlineData(1, false, false)]
        [InlineData(2, false, true)]
        [InlineData(3, true, true)]
        public void A_skin_gets_the_maps_of_the_texture_quality_generated_from_its_albedo(int quality, bool normalMap, bool metallicMap)
        {
            // The texture quality is read from PlayerPrefs: 1 gives no maps, 2 a metallic map
            // only, and 3 both a normal and a metallic map.
            PlayerPrefs.SetInt("TextureQualityIndex", quality);
            var albedo = new Texture2D(8, 8);
            // The albedo is white in columns 0 to 3 and black in 4 to 7, so its only brightness
            // edge lies between x = 3 and x = 4.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    albedo.SetPixel(x, y, x < 4 ? Color.white : Color.black);
            albedo.Apply();
            var weapon = new GameObject("Rifle", typeof(MeshFilter), typeof(MeshRenderer));
            weapon.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // With autoGeneratePbrMaps set, ApplySkin derives the extra maps from the albedo
            // alone.
            WeaponSkinVisual.ApplySkin(weapon, new Skin { skinTexture = albedo, autoGeneratePbrMaps = true });
            Material material = weapon.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Same(albedo, material.mainTexture);
            var normal = material.GetTexture("_BumpMap") as Texture2D;
            Assert.Equal(normalMap, normal != null);
            Assert.Equal(metallicMap, material.GetTexture("_MetallicGlossMap") != null);
            if (normal != null)
            {
                // At x = 3 the right-hand neighbour is dark, so the generated normal leans and its
                // red channel exceeds 0.6.
                Assert.True(normal.GetPixel(3, 4).r > 0.6f, "the bright-to-dark edge tilts the normal");
                // At x = 0 the pixel is expected flat, with red at the neutral 0.5, compared to
                // two decimals.
                Assert.Equal(0.5f, normal.GetPixel(0, 4).r, 2);
            }
        }
    }
}
