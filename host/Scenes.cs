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
                new[] { "TallaFen.TS.UI.MenuSidebarBindings" },
                new[] { "TallaFen.TS.UI.FriendsPanelBindings" },
                new[] { "TallaFen.TS.Clan.ClanController" },
                new[] { "TallaFen.TS.UI.PlayController", "TallaFen.TS.UI.PlayPanelBindings" },
                new[] { "TallaFen.TS.UI.ServerCreationPanelBindings" },
                new[] { "TallaFen.TS.UI.NotificationView" },
                new[] { "TallaFen.TS.Controls.MobileUIButtonEditor" },
                new[] { "TallaFen.TS.UI.CrosshairSettingsPanel" },
                new[] { "ChangeMouseSensivety" },
                new[] { "ClanListManager" },
            }),
            // The in-match HUD, loaded additively by the map scene; its bridge loads "Markers".
            ("InGameUICanvas", new[]
            {
                new[] { "TallaFen.TS.UI.InGameUI" },
                new[] { "TallaFen.TS.UI.PlayerHUDPanelUI" },
                new[] { "TallaFen.TS.UI.RadarViewUI", "TallaFen.TS.UI.RadarManager" },
                new[] { "TallaFen.TS.UI.PlayerVitalsUI" },
                new[] { "TallaFen.TS.UI.PlayerCrosshairUI" },
                new[] { "TallaFen.TS.UI.TimerScoreHolderUI" },
                new[] { "TallaFen.TS.UI.WeaponAmmoPanelUI" },
                new[] { "TallaFen.TS.UI.WeaponsSwipePanelUI" },
                new[] { "TallaFen.TS.UI.ChangeWeaponRollUI" },
                new[] { "TallaFen.TS.UI.GrenadeSelectAreaUI" },
                new[] { "TallaFen.TS.UI.GrenadeSwipePanelUI" },
                new[] { "TallaFen.TS.UI.ProgressViewUI" },
                new[] { "TallaFen.TS.UI.KillerPanelUI" },
                new[] { "TallaFen.TS.UI.MvpPanelUI" },
                new[] { "TallaFen.TS.UI.PlayerPreviewCard" },
                new[] { "TallaFen.TS.UI.EndGameResultsPanel" },
                new[] { "TallaFen.TS.UI.BombModeUIController" },
                new[] { "TallaFen.TS.UI.SpectatorPlayerPanel" },
                new[] { "TallaFen.TS.UI.PlayerListPanelController" },
                new[] { "TallaFen.TS.UI.MarkersSceneBridge" },
            }),
            // The in-match controls, loaded additively: the input hub with the on-screen controls.
            ("Controls", new[]
            {
                new[] { "TallaFen.TS.Controls.PlayerInputManager", "TallaFen.TS.Controls.InputMobile" },
                new[] { "TallaFen.TS.UI.ControlsSceneUIBridge" },
                new[] { "FixedJoystick" },
                new[] { "TallaFen.TS.Controls.FixedTouchField" },
            }),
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
            ("TallaFen.TS.UI.Menu", "chatPlayerCardPrefab", new[] { "TallaFen.TS.Accounts.PlayerCardItem" }),
            ("TallaFen.TS.UI.Menu", "chatMessagePrefab", new[] { "TallaFen.TS.Accounts.MessageItem" }),
            ("TallaFen.TS.UI.InGameUI", "KillfeedEntryPrefab", new[] { "TallaFen.TS.UI.KillfeedEntry" }),
            ("TallaFen.TS.UI.EndGameResultsPanel", "rewardItemPrefab", new[] { "TallaFen.TS.UI.RewardItemView" }),
            ("TallaFen.TS.UI.EndGameResultsPanel", "mapVoteRowTemplate", new[] { "TallaFen.TS.UI.NextLevelView" }),
        };

        public static void Register()
        {
            RegisterResources();
            foreach ((string scene, string[][] objects) in Table)
            {
                // The dedicated server build holds only its gameplay scene.
                if (Application.isBatchMode && scene != GameScene)
                {
                    continue;
                }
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

        /// <summary>Assets the scripts load by name (Resources/...): the rank catalog, 50 ranks.</summary>
        private static void RegisterResources()
        {
            Type catalogType = Resolve("PlayerLevelCatalog");
            Type rankType = Resolve("PlayerLevelRank");
            if (catalogType == null || rankType == null)
            {
                return;
            }
            ScriptableObject catalog = ScriptableObject.CreateInstance(catalogType);
            var ranks = (System.Collections.IList)catalogType.GetField("ranks").GetValue(catalog);
            for (int level = 1; level <= 50; level++)
            {
                object rank = Activator.CreateInstance(rankType);
                rankType.GetField("levelNumber").SetValue(rank, level);
                ranks.Add(rank);
            }
            Resources.Register("PlayerLevelCatalog", catalog);
        }

        private static void GivePrefabs(System.Collections.Generic.IList<Component> scene)
        {
            foreach ((string owner, string field, string[] scripts) in Prefabs)
            {
                foreach (Component c in scene.Where(x => x.GetType().FullName == owner).ToArray())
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
