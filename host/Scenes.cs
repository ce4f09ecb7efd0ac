// The host's scene table: which of the scripts' classes each scene holds (there are no scene
// files here). Each entry is one root object with its scripts; SceneBuilder fills their fields
// as a scene file would. Build order: "Loading" is build index 0.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TallaFen.Host
{
    public static class Scenes
    {
        public static readonly Assembly ScriptsAssembly = Assembly.Load("TallaFen");

        // The dedicated room server (batch mode) starts in its gameplay scene, TS_GAME_SCENE as the
        // server reads it (default "Sand Yards"), which must hold GameManager.
        public static string FirstScene => Application.isBatchMode ? GameScene : "Loading";

        private static string GameScene => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TS_GAME_SCENE"))
            ? "Sand Yards" : Environment.GetEnvironmentVariable("TS_GAME_SCENE");

        private static readonly (string Scene, string[][] Objects)[] Table =
        {
            ("Loading", new[]
            {
                new[] { "TallaFen.TS.UI.LoadingScript" },
                new[] { "TallaFen.TS.UI.LoadingSplashController" },
                new[] { "TallaFen.TS.UI.AuthWizardController" },
                new[] { "TallaFen.TS.UI.NoticeManager" },
                new[] { "TallaFen.TS.Services.ServiceManager" },
                new[] { "TallaFen.TS.Services.DeepLinkHandler" },
                new[] { "AccountManager" },
                new[] { "ProfilerInitializer" },
            }),
            ("MainMenu", new[]
            {
                new[] { "TallaFen.TS.UI.Menu" },
                new[] { "TallaFen.TS.Accounts.ProfileManager" },
                new[] { "TallaFen.TS.Profile.ProfileController" },
                new[] { "TallaFen.TS.UI.FriendsController" },
                new[] { "TallaFen.TS.Ranks.RankManager" },
                new[] { "TallaFen.TS.Accounts.GoldPurchaseManager" },
                new[] { "TallaFen.TS.Accounts.MeowCollectionDonationManager" },
                new[] { "TallaFen.TS.Profile.ProfileBackgroundCustomizationController" },
                new[] { "PromoCodeManager" },
                new[] { "BanChecker" },
                new[] { "ReviewPanelController" },
                new[] { "LinkClickHandler" },
                new[] { "EscapeBackHandler" },
                new[] { "TallaFen.TS.Items.Inventory" },
                new[] { "TallaFen.TS.Items.InventoryController" },
                new[] { "TallaFen.TS.Items.MoneyManager" },
                new[] { "TallaFen.TS.UI.BattlePassPreviewPanelUI" },
                new[] { "TallaFen.TS.UI.BattlePassPanelController" },
            }),
            ("InGameUICanvas", new[]
            {
                new[] { "TallaFen.TS.UI.InGameUI" },
            }),
            ("Controls", new string[0][]),
            ("Markers", new[]
            {
                new[] { "TallaFen.TS.UI.WorldMarkersManager" },
            }),
            ("Inspect", new[]
            {
                new[] { "TallaFen.TS.UI.InspectController" },
            }),
            // A map scene: GameManager with its view and, under it, the GameTypeHolder whose mode
            // behaviours GameManager switches on for the room's game type.
            ("Sand Yards", new[]
            {
                new[] { "TallaFen.TS.Gameplay.GameManager", "TallaFen.TS.Multiplayer.NetworkView" },
                new[] { "GameManager/GameTypeHolder", "TallaFen.TS.Gameplay.TDM", "TallaFen.TS.Gameplay.GG", "BombModeGameLogic",
                    "TallaFen.TS.Gameplay.BombExplosionDamageProfile", "StalkerManager", "TallaFen.TS.Gameplay.New2027MadSantaGameLogic" },
                new[] { "TallaFen.TS.Gameplay.EventManager" },
                new[] { "WeaponDropManager" },
                new[] { "BmMapZoneRegistry" },
            }),
        };

        // Prefab fields whose prefab carries scripts, as the scene file gives them: (class, field, the prefab's scripts).
        private static readonly (string Owner, string Field, string[] Scripts)[] Prefabs =
        {
            ("TallaFen.TS.UI.FriendsController", "friendCardPrefab", new[] { "TallaFen.TS.Accounts.FriendCard" }),
            ("TallaFen.TS.Profile.ProfileController", "weaponStatisticPrefab", new[] { "TallaFen.TS.Profile.WeaponStatisticRow" }),
            ("TallaFen.TS.Items.InventoryController", "inventoryItemPopupMenuPrefab", new[] { "TallaFen.TS.UI.InventoryItemPopupMenu" }),
            ("TallaFen.TS.Accounts.GoldPurchaseManager", "animatedSkinItemPrefab", new[] { "TallaFen.TS.UI.AnimatedSkinItemUI" }),
            ("TallaFen.TS.Accounts.GoldPurchaseManager", "caseSkinItemPrefab", new[] { "CaseSkinItemUI" }),
            ("ReviewPanelController", "starPrefab", new[] { "UnityEngine.UI.Image", "UnityEngine.UI.Button" }),
        };

        public static void Register()
        {
            foreach ((string scene, string[][] objects) in Table)
            {
                // An object whose first name is a path "Parent/Child" is a child of that root.
                var specs = objects.Select(o => (Path: PathOf(o), Types: o.Skip(PathOf(o) != null ? 1 : 0).Select(Resolve).Where(t => t != null).ToArray()))
                    .Where(o => o.Types.Length > 0).ToArray();
                SceneTable.Register(scene, () =>
                {
                    GameObject[] roots = SceneBuilder.Build(GivePrefabs, specs.Select(o => o.Types).ToArray());
                    for (int i = 0; i < specs.Length; i++)
                    {
                        GameObject parent = specs[i].Path != null ? roots.FirstOrDefault(r => r != null && r.name == specs[i].Path[0]) : null;
                        if (parent != null && roots[i] != null)
                        {
                            roots[i].name = specs[i].Path[1];
                            roots[i].transform.SetParent(parent.transform, false);
                        }
                    }
                });
            }
        }

        private static void GivePrefabs(System.Collections.Generic.IList<Component> scene)
        {
            foreach ((string owner, string field, string[] scripts) in Prefabs)
            {
                foreach (Component c in scene.Where(c => c.GetType().FullName == owner).ToArray())
                {
                    FieldInfo f = c.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    GameObject prefab = SceneBuilder.Prefab(field, scripts.Select(Resolve).Where(t => t != null).ToArray());
                    f?.SetValue(c, f.FieldType == typeof(GameObject) ? (object)prefab : prefab.GetComponent(f.FieldType));
                }
            }
        }

        private static string[] PathOf(string[] spec)
        {
            return spec.Length > 0 && spec[0].Contains("/") ? spec[0].Split('/') : null;
        }

        private static Type Resolve(string name)
        {
            Type t = ScriptsAssembly.GetType(name) ?? typeof(GameObject).Assembly.GetType(name);
            if (t == null)
            {
                Debug.LogError("[Host] scene table: class " + name + " is not in the build");
            }
            return t;
        }
    }
}
