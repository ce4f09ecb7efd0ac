// A part of the host's scene table: the menu's skin and case tables and what the items' views need.
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        // The skin templates of the backend's inventory (the store's template ids): id, the weapon of GameManager's table, name, rarity.
        private static readonly (int Id, int Weapon, string Name, Rarity Rarity)[] SkinTable =
        {
            (0, Rifle, "Redline", Rarity.Rare),
            (1, Rifle, "Frost", Rarity.Epic),
            (2, Knife, "Fade", Rarity.Legendary),
            // The meow collection's skins, one a tier (MeowCollectionDonationManager's tiers name 4, 5 and 6).
            (4, Pistol, "Whiskers", Rarity.Rare),
            (5, Rifle, "Purr", Rarity.Epic),
            (6, Knife, "Claw", Rarity.Legendary),
        };

        // The case templates: id, name, gold price, rarity, the skin templates it drops.
        private static readonly (int Id, string Name, int Price, Rarity Rarity, int[] Skins)[] CaseTable =
        {
            (0, "Alpha", 100, Rarity.Rare, new[] { 0, 1 }),
        };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void ItemsData(string scene, IList<Component> objects)
        {
            if (scene == "Inspect")
            {
                // The scene's camera, tagged as the main one (InspectController looks for it when it wakes).
                new GameObject("Main Camera", typeof(Camera)).tag = "MainCamera";
                // The drag area: an empty block over the whole screen, where the camera shows the model.
                InspectController inspect = objects.OfType<InspectController>().First();
                var area = (RectTransform)SceneField(inspect, "rotationInputArea").GetValue(inspect);
                area.sizeDelta = new Vector2(Screen.width, Screen.height);
                area.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            }
            Inventory inventory = objects.OfType<Inventory>().FirstOrDefault();
            if (inventory != null)
            {
                // A skin names its weapon's asset, the one that the "Loading" scene's GameManager holds in its table.
                WeaponDefinition[] weapons = GameManager.instance?.weaponAssets ?? new WeaponDefinition[0];
                SkinDefinition[] skins = SkinTable.Select(s => SkinAsset(s.Id, s.Weapon, weapons.FirstOrDefault(w => w.weaponId == s.Weapon), s.Name, s.Rarity)).ToArray();
                inventory.skinAssets = skins;
                inventory.caseAssets = CaseTable.Select(c => CaseAsset(c.Id, c.Name, c.Price, c.Rarity, skins.Where(s => c.Skins.Contains(s.skinId)).ToArray())).ToArray();
            }
            // The item popup's row template: a button with its label.
            InventoryController controller = objects.OfType<InventoryController>().FirstOrDefault();
            if (controller != null)
            {
                RectTransform row = controller.inventoryItemPopupMenuPrefab.GetComponent<InventoryItemPopupMenu>().row;
                row.gameObject.AddComponent<Button>();
                SceneChild(row, "Label", typeof(Text));
            }
            BattlePassPanelController pass = objects.OfType<BattlePassPanelController>().FirstOrDefault();
            if (pass != null)
            {
                // The reward previews' models (case, gold, rubles) carry blank art; a level row's gold lock is an image.
                foreach (string field in new[] { "casePreviewModelPrefab", "goldPreviewModelPrefab", "rublePreviewModelPrefab" })
                {
                    BlankModel(((GameObject)SceneField(pass, field).GetValue(pass)).transform);
                }
                BattlePassItemUI level = ((GameObject)SceneField(pass, "levelItemPrefab").GetValue(pass)).GetComponent<BattlePassItemUI>();
                ((GameObject)SceneField(level, "goldLock").GetValue(level)).AddComponent<Image>();
            }
            // The case inspect's close button, wired to the shop's method.
            GoldPurchaseManager shop = objects.OfType<GoldPurchaseManager>().FirstOrDefault();
            if (shop != null)
            {
                SceneButton(shop.transform, "CloseCaseInspectButton").onClick.AddPersistentListener(shop, nameof(GoldPurchaseManager.CloseCaseInspect));
            }
        }

        private static SkinDefinition SkinAsset(int id, int weaponId, WeaponDefinition weapon, string name, Rarity rarity)
        {
            var asset = ScriptableObject.CreateInstance<SkinDefinition>();
            asset.name = name;
            asset.skinId = id;
            asset.weapon = weapon;
            asset.skin = new Skin { name = name, weapoID = weaponId, rarity = rarity, canBeSold = true, icon = ItemIcon(), skinTexture = new Texture2D(2, 2) };
            return asset;
        }

        private static global::CaseDefinition CaseAsset(int id, string name, int price, Rarity rarity, SkinDefinition[] skins)
        {
            var asset = ScriptableObject.CreateInstance<global::CaseDefinition>();
            asset.name = name;
            asset.caseId = id;
            asset.shopIcon = ItemIcon();
            asset.caseData = new Case { name = name, price = price, rarity = rarity, icon = ItemIcon() };
            asset.skinAssets = skins;
            return asset;
        }

        /// <summary>An item's icon: blank art.</summary>
        private static Sprite ItemIcon()
        {
            return Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
        }
    }
}
