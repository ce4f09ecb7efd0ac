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
        private static readonly (string Scene, string[][] Objects)[] ItemsObjects = { };

        private static readonly (string Owner, string Field, string[] Scripts)[] ItemsPrefabs = { };

        private static readonly (string Owner, string Field, string Place, string[] Parts)[] ItemsLayout = { };

        // The skin templates of the backend's inventory (the store's template ids): id, weapon id, name, rarity.
        private static readonly (int Id, int Weapon, string Name, Rarity Rarity)[] SkinTable =
        {
            (0, 1, "Redline", Rarity.Rare),
            (1, 1, "Frost", Rarity.Epic),
            (2, 0, "Fade", Rarity.Legendary),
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
            }
            Inventory inventory = objects.OfType<Inventory>().FirstOrDefault();
            if (inventory != null)
            {
                SkinDefinition[] skins = SkinTable.Select(s => SkinAsset(s.Id, WeaponAsset(s.Weapon), s.Name, s.Rarity)).ToArray();
                inventory.skinAssets = skins;
                inventory.caseAssets = CaseTable.Select(c => CaseAsset(c.Id, c.Name, c.Price, c.Rarity, skins.Where(s => c.Skins.Contains(s.skinId)).ToArray())).ToArray();
            }
            // The item popup's row template: a button with its label.
            InventoryController controller = objects.OfType<InventoryController>().FirstOrDefault();
            if (controller != null)
            {
                RectTransform row = controller.inventoryItemPopupMenuPrefab.GetComponent<InventoryItemPopupMenu>().row;
                row.gameObject.AddComponent<Button>();
                new GameObject("Label", typeof(RectTransform), typeof(Text)).transform.SetParent(row, false);
            }
            // The case inspect's close button, wired to the shop's method.
            GoldPurchaseManager shop = objects.OfType<GoldPurchaseManager>().FirstOrDefault();
            if (shop != null)
            {
                SceneButton(shop.transform, "CloseCaseInspectButton").onClick.AddListener(shop.CloseCaseInspect);
            }
        }

        /// <summary>A button that the scene file lays out under this parent (its call is wired by the caller).</summary>
        private static Button SceneButton(Transform parent, string name)
        {
            var button = new GameObject(name, typeof(RectTransform), typeof(Button));
            button.transform.SetParent(parent, false);
            return button.GetComponent<Button>();
        }

        private static SkinDefinition SkinAsset(int id, WeaponDefinition weapon, string name, Rarity rarity)
        {
            var asset = ScriptableObject.CreateInstance<SkinDefinition>();
            asset.name = name;
            asset.skinId = id;
            asset.weapon = weapon;
            asset.skin = new Skin { name = name, rarity = rarity, canBeSold = true, icon = BlankSprite(), skinTexture = new Texture2D(2, 2) };
            return asset;
        }

        private static global::CaseDefinition CaseAsset(int id, string name, int price, Rarity rarity, SkinDefinition[] skins)
        {
            var asset = ScriptableObject.CreateInstance<global::CaseDefinition>();
            asset.name = name;
            asset.caseId = id;
            asset.shopIcon = BlankSprite();
            asset.caseData = new Case { name = name, price = price, rarity = rarity, icon = BlankSprite() };
            asset.skinAssets = skins;
            return asset;
        }

        private static Sprite BlankSprite()
        {
            return Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
        }

        // Interim: the weapons the skins belong to.
        private static WeaponDefinition WeaponAsset(int id)
        {
            var asset = ScriptableObject.CreateInstance<WeaponDefinition>();
            asset.weaponId = id;
            GameObject model = UnityEngine.SceneManagement.SceneBuilder.Prefab(id == 0 ? "Karambit" : "AK-47", typeof(MeshFilter), typeof(MeshRenderer));
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            asset.weapon = new Weapon { WeaponName = id == 0 ? "Karambit" : "AK-47", WeaponType = id == 0 ? WeaponClass.Knife : WeaponClass.Rifle, ThirdPersonPrefab = model };
            return asset;
        }
    }
}
