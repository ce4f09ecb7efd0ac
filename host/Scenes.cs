// The host's scene table: which of the scripts' classes each scene holds (there are no scene
// files here). Each entry is one root object with its scripts; SceneBuilder fills their fields
// as a scene file would. Build order: "Loading" is build index 0. The table's parts (Scenes.<Part>.cs)
// add their objects and layout to these scenes and set the values that the scene files hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TallaFen.Host
{
    public static partial class Scenes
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
                // The notices live under the services object (kept across scenes), whose field names them.
                new[] { "ServiceManager/NoticeManager", "TallaFen.TS.UI.NoticeManager" },
                new[] { "TallaFen.TS.Services.ServiceManager" },
                new[] { "TallaFen.TS.Services.DeepLinkHandler" },
                new[] { "AccountManager" },
                new[] { "ProfilerInitializer" },
                // The match manager (DDOL) that the menu and the map scenes find; a map scene's own
                // GameManager only hands it the map's overrides. "-" marks a script stored switched off.
                new[] { "TallaFen.TS.Gameplay.GameManager", "TallaFen.TS.Multiplayer.NetworkView", "TallaFen.TS.Gameplay.EventManager" },
                new[] { "GameManager/GameTypeHolder", "-TallaFen.TS.Gameplay.TDM", "-TallaFen.TS.Gameplay.GG", "-BombModeGameLogic",
                    "-TallaFen.TS.Gameplay.BombExplosionDamageProfile", "-StalkerManager", "-TallaFen.TS.Gameplay.New2027MadSantaGameLogic" },
            }),
            ("MainMenu", new[]
            {
                // The menu's UI objects are panels on its canvas (RectTransforms), which the menu's slide moves.
                new[] { "TallaFen.TS.UI.Menu", "UnityEngine.RectTransform" },
                new[] { "TallaFen.TS.Accounts.ProfileManager" },
                // The profile panel is part of the menu's tree: Menu finds it among its children.
                new[] { "Menu/ProfileController", "TallaFen.TS.Profile.ProfileController" },
                new[] { "TallaFen.TS.UI.FriendsController" },
                new[] { "TallaFen.TS.Ranks.RankManager" },
                // The shop's dialogs are UI: the case wheel's viewport is the object's RectTransform.
                new[] { "TallaFen.TS.Accounts.GoldPurchaseManager", "UnityEngine.RectTransform" },
                new[] { "TallaFen.TS.Accounts.MeowCollectionDonationManager" },
                new[] { "TallaFen.TS.Profile.ProfileBackgroundCustomizationController" },
                new[] { "PromoCodeManager" },
                new[] { "BanChecker" },
                new[] { "ReviewPanelController" },
                new[] { "LinkClickHandler" },
                new[] { "EscapeBackHandler" },
                // The inventory is part of the menu's tree, kept across scenes (the match equips its skins from it).
                new[] { "Menu/Inventory", "TallaFen.TS.Items.Inventory" },
                new[] { "TallaFen.TS.Items.InventoryController", "UnityEngine.RectTransform" },
                new[] { "TallaFen.TS.Items.MoneyManager" },
                new[] { "TallaFen.TS.UI.BattlePassPreviewPanelUI" },
                new[] { "TallaFen.TS.UI.BattlePassPanelController" },
                new[] { "BattlePassPanelController/tasksPage", "TallaFen.TS.UI.BattlePassTasksPanelUI" },
                new[] { "BattlePassPanelController/levelCurrencyDialog", "TallaFen.TS.UI.LevelCurrencyDialog" },
                // The sidebar is part of the menu's tree (the menu hides it over a match's pause).
                new[] { "Menu/MenuSidebarBindings", "TallaFen.TS.UI.MenuSidebarBindings" },
                new[] { "TallaFen.TS.UI.FriendsPanelBindings", "UnityEngine.RectTransform" },
                new[] { "TallaFen.TS.Clan.ClanController" },
                new[] { "TallaFen.TS.UI.PlayController", "TallaFen.TS.UI.PlayPanelBindings", "UnityEngine.RectTransform" },
                // The create-server panel is the bindings' own object, a UI panel that the menu slides in.
                new[] { "TallaFen.TS.UI.ServerCreationPanelBindings", "UnityEngine.RectTransform" },
                new[] { "TallaFen.TS.UI.NotificationView", "UnityEngine.UI.Image" },
                new[] { "TallaFen.TS.Controls.MobileUIButtonEditor" },
                new[] { "TallaFen.TS.UI.CrosshairSettingsPanel" },
                new[] { "ChangeMouseSensivety" },
                new[] { "ClanListManager" },
                new[] { "TallaFen.TS.Controls.PlayerInputManager" },
            }),
            // The in-match HUD, loaded additively by the map scene; its bridge loads "Markers".
            ("InGameUICanvas", new[]
            {
                // The battle pass quest list sits on the HUD's object (InGameUI takes it there), where the pause menu's button calls it.
                new[] { "TallaFen.TS.UI.InGameUI", "BattlePassInGameQuestListUI" },
                new[] { "TallaFen.TS.Controls.PlayerInputManager" },
                new[] { "TallaFen.TS.UI.PlayerHUDPanelUI" },
                new[] { "TallaFen.TS.UI.RadarViewUI", "TallaFen.TS.UI.RadarManager" },
                new[] { "TallaFen.TS.UI.PlayerVitalsUI" },
                new[] { "TallaFen.TS.UI.PlayerCrosshairUI", "UnityEngine.RectTransform" },
                new[] { "TallaFen.TS.UI.TimerScoreHolderUI" },
                new[] { "TallaFen.TS.UI.WeaponAmmoPanelUI" },
                new[] { "TallaFen.TS.UI.WeaponsSwipePanelUI" },
                new[] { "TallaFen.TS.UI.ChangeWeaponRollUI" },
                new[] { "TallaFen.TS.UI.GrenadeSelectAreaUI" },
                new[] { "TallaFen.TS.UI.GrenadeSwipePanelUI" },
                new[] { "TallaFen.TS.UI.ProgressViewUI" },
                // The killer and spectator panels sit under the canvas root, not roots that the bridge wakes: they are stored hidden.
                new[] { "InGameUI/KillerPanel", "TallaFen.TS.UI.KillerPanelUI" },
                // The MVP panel is part of the player HUD (kept while the MVP shows), not a root that the bridge wakes.
                new[] { "PlayerHUDPanelUI/MvpPanel", "TallaFen.TS.UI.MvpPanelUI" },
                new[] { "TallaFen.TS.UI.PlayerPreviewCard" },
                new[] { "TallaFen.TS.UI.EndGameResultsPanel" },
                new[] { "TallaFen.TS.UI.BombModeUIController" },
                new[] { "InGameUI/SpectatorPlayerPanel", "TallaFen.TS.UI.SpectatorPlayerPanel" },
                new[] { "TallaFen.TS.UI.PlayerListPanelController" },
                new[] { "TallaFen.TS.UI.MarkersSceneBridge" },
                // The pause panel is the bindings' object under the canvas root (its sidebar, main panel and battle pass panel close with it), stored hidden.
                new[] { "InGameUI/PauseMenuPanel", "TallaFen.TS.UI.PauseMenuPanelBindings" },
            }),
            // The on-screen controls, loaded additively over the menu (layout editor) or the in-match UI,
            // whose scenes hold the input hub that InputMobile.Start hands itself to.
            ("Controls", new[]
            {
                // The controls' holder is a UI panel (its buttons' parent; the layout editor drags them in its rectangle).
                new[] { "TallaFen.TS.Controls.InputMobile", "UnityEngine.RectTransform" },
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
                new[] { "TallaFen.TS.Gameplay.GameManager", "TallaFen.TS.Multiplayer.NetworkView", "TallaFen.TS.Gameplay.EventManager" },
                new[] { "GameManager/GameTypeHolder", "-TallaFen.TS.Gameplay.TDM", "-TallaFen.TS.Gameplay.GG", "-BombModeGameLogic",
                    "-TallaFen.TS.Gameplay.BombExplosionDamageProfile", "-StalkerManager", "-TallaFen.TS.Gameplay.New2027MadSantaGameLogic" },
                new[] { "WeaponDropManager" },
                new[] { "TallaFen.TS.UI.ShopMenu" },
                new[] { "BmMapZoneRegistry" },
            }),
        };

        // Prefab fields whose prefab carries scripts, as the scene file gives them: (class, field, the prefab's scripts).
        private static readonly (string Owner, string Field, string[] Scripts)[] Prefabs =
        {
            ("TallaFen.TS.UI.FriendsController", "friendCardPrefab", new[] { "TallaFen.TS.Accounts.FriendCard", "UnityEngine.UI.Image" }),
            ("TallaFen.TS.UI.FriendsPanelBindings", "findFriendRowViewPrefab", new[] { "TallaFen.TS.UI.FindFriendRowView" }),
            ("TallaFen.TS.UI.Menu", "clanItemPrefab", new[] { "TallaFen.TS.Clan.ClanItem" }),
            ("ClanListManager", "clanItemPrefab", new[] { "TallaFen.TS.Clan.ClanItem" }),
            ("TallaFen.TS.UI.PlayPanelBindings", "serverListItemPrefab", new[] { "TallaFen.TS.UI.ServerRow" }),
            ("TallaFen.TS.UI.Menu", "lobbyChatMessagePrefab", new[] { "UnityEngine.UI.Text" }),
            ("TallaFen.TS.Clan.ClanController", "requestItemPrefab", new[] { "TallaFen.TS.Clan.ApplicationItem" }),
            ("TallaFen.TS.Clan.ClanController", "memberItemPrefab", new[] { "TallaFen.TS.Clan.ClanMemberItem" }),
            ("TallaFen.TS.Clan.ClanController", "profileMemberItemPrefab", new[] { "TallaFen.TS.Clan.ClanMemberItem" }),
            ("TallaFen.TS.Clan.ClanController", "adminMemberItemPrefab", new[] { "TallaFen.TS.Clan.AdminPanelMemberItem" }),
            ("TallaFen.TS.Profile.ProfileController", "weaponStatisticPrefab", new[] { "TallaFen.TS.Profile.WeaponStatisticRow" }),
            ("TallaFen.TS.Items.InventoryController", "inventoryItemPopupMenuPrefab", new[] { "TallaFen.TS.UI.InventoryItemPopupMenu" }),
            ("TallaFen.TS.Items.InventoryController", "inventoryItemPrefab", new[] { "TallaFen.TS.Items.InventoryItemUI", "UnityEngine.UI.Button" }),
            ("TallaFen.TS.Items.InventoryController", "tradeItemViewPrefab", new[] { "TallaFen.TS.Trading.TradeItemView" }),
            ("TallaFen.TS.Items.InventoryController", "saleRequestPrefab", new[] { "TallaFen.TS.Trading.SaleRequest" }),
            ("TallaFen.TS.Items.InventoryController", "closedRequestItemPrefab", new[] { "TallaFen.TS.Trading.ClosedRequestItem" }),
            ("TallaFen.TS.Items.InventoryController", "tradeLogPrefab", new[] { "TallaFen.TS.Trading.TradeLogEntry" }),
            ("TallaFen.TS.Items.InventoryController", "caseShopItemPrefab", new[] { "CaseShopItemUI", "UnityEngine.UI.Button" }),
            ("TallaFen.TS.UI.BattlePassPanelController", "levelItemPrefab", new[] { "TallaFen.TS.UI.BattlePassItemUI" }),
            ("TallaFen.TS.UI.BattlePassTasksPanelUI", "questItemTemplate", new[] { "TallaFen.TS.UI.BattlePassTaskItemUI" }),
            ("TallaFen.TS.Accounts.GoldPurchaseManager", "animatedSkinItemPrefab", new[] { "TallaFen.TS.UI.AnimatedSkinItemUI", "UnityEngine.RectTransform" }),
            ("TallaFen.TS.Accounts.GoldPurchaseManager", "caseSkinItemPrefab", new[] { "CaseSkinItemUI" }),
            ("ReviewPanelController", "starPrefab", new[] { "UnityEngine.UI.Image", "UnityEngine.UI.Button" }),
            ("TallaFen.TS.UI.Menu", "chatPlayerCardPrefab", new[] { "TallaFen.TS.Accounts.PlayerCardItem" }),
            ("TallaFen.TS.UI.Menu", "chatMessagePrefab", new[] { "TallaFen.TS.Accounts.MessageItem" }),
            ("TallaFen.TS.UI.Menu", "lobbyMemberPrefab", new[] { "TallaFen.TS.Multiplayer.LobbyMember" }),
            ("TallaFen.TS.UI.ShopMenu", "WeaponCategoryButtonPrefab", new[] { "UnityEngine.UI.Image", "UnityEngine.UI.Button", "UnityEngine.UI.Text" }),
            ("TallaFen.TS.UI.ShopMenu", "WeaponItemCardPrefab", new[] { "UnityEngine.UI.Image", "UnityEngine.UI.Button", "UnityEngine.UI.Text" }),
            ("TallaFen.TS.UI.InGameUI", "KillfeedEntryPrefab", new[] { "TallaFen.TS.UI.KillfeedEntry" }),
            ("TallaFen.TS.UI.InGameUI", "battlePassQuestTemplate", new[] { "TallaFen.TS.UI.BattlePassTaskItemUI" }),
            ("TallaFen.TS.UI.InGameUI", "ChatRowViewPrefab", new[] { "TallaFen.TS.UI.ChatRowView" }),
            ("TallaFen.TS.UI.WeaponAmmoPanelUI", "ammoPrefab", new[] { "UnityEngine.UI.Image" }),
            ("TallaFen.TS.UI.EndGameResultsPanel", "rewardItemPrefab", new[] { "TallaFen.TS.UI.RewardItemView" }),
            ("TallaFen.TS.UI.EndGameResultsPanel", "mapVoteRowTemplate", new[] { "TallaFen.TS.UI.NextLevelView" }),
        };

        private static readonly string[] CrosshairImages = { "TopAccuracyPoint:UnityEngine.UI.Image", "BottomAccuracyPoint:UnityEngine.UI.Image",
            "LeftAccuracyPoint:UnityEngine.UI.Image", "RightAccuracyPoint:UnityEngine.UI.Image", "CenterPoint:UnityEngine.UI.Image" };

        // What the scene file lays out around a script's field: (class, field, place, parts). The field's
        // object sits under the owner, or under the object of the field that place names, or is the
        // object that "=class.field" names (or the object of the script "=class" names); parts are scripts on it ("Type") or children ("Name:Type+Type").
        private static readonly (string Owner, string Field, string Place, string[] Parts)[] Layout =
        {
            ("TallaFen.TS.UI.BattlePassPanelController", "tasksPage", "=TallaFen.TS.UI.BattlePassTasksPanelUI", null),
            // The case wheel's cards stand in a row.
            ("TallaFen.TS.Accounts.GoldPurchaseManager", "animatedContainer", null, new[] { "UnityEngine.UI.HorizontalLayoutGroup" }),
            ("TallaFen.TS.UI.PlayPanelBindings", "gameModesCanvas", "/", null),
            ("TallaFen.TS.UI.PlayPanelBindings", "serversPanelList", "/", null),
            ("TallaFen.TS.UI.PlayPanelBindings", "serversListContent", "serversPanelList", null),
            ("TallaFen.TS.UI.Menu", "gameSettingsPanel", "settingsController", null),
            ("TallaFen.TS.UI.Menu", "videoSettingsPanel", "settingsController", null),
            ("TallaFen.TS.UI.Menu", "controlsSettingsPanel", "settingsController", null),
            ("TallaFen.TS.UI.Menu", "audioSettingsPanel", "settingsController", null),
            ("TallaFen.TS.Controls.MobileUIButtonEditor", "masterVolumeSlider", "=TallaFen.TS.UI.Menu.masterVolumeSlider", null),
            ("TallaFen.TS.Controls.MobileUIButtonEditor", "musicVolumeSlider", "=TallaFen.TS.UI.Menu.musicVolumeSlider", null),
            ("TallaFen.TS.UI.CrosshairSettingsPanel", "colorPaletteRoot", null, new[] { "UnityEngine.UI.RawImage" }),
            ("TallaFen.TS.UI.CrosshairSettingsPanel", "dynamicToggleObject", null, new[] { "Button:UnityEngine.UI.Image+UnityEngine.UI.Button", "Label:UnityEngine.UI.Text" }),
            ("TallaFen.TS.UI.CrosshairSettingsPanel", "typePreviewRoot", null, CrosshairImages),
            ("TallaFen.TS.UI.CrosshairSettingsPanel", "colorPreviewRoot", null, CrosshairImages),
            ("TallaFen.TS.UI.NoticeManager", "error_content", null, new[] { "Ok:UnityEngine.UI.Image+UnityEngine.UI.Button", "verImg:UnityEngine.UI.Image",
                "verImgParam:UnityEngine.UI.Image", "verBodyTxt:TMPro.TextMeshProUGUI", "verAddTxt:TMPro.TextMeshProUGUI", "verCodeTxt:TMPro.TextMeshProUGUI" }),
            ("TallaFen.TS.Controls.InputMobile", "fire", null, new[] { "TallaFen.TS.Controls.FixedButton" }),
            ("TallaFen.TS.Controls.InputMobile", "aim", null, new[] { "TallaFen.TS.Controls.FixedButton" }),
            ("TallaFen.TS.Controls.InputMobile", "pause", null, new[] { "TallaFen.TS.Controls.FixedButton" }),
            ("TallaFen.TS.Controls.InputMobile", "jump", null, new[] { "TallaFen.TS.Controls.FixedButton" }),
            ("TallaFen.TS.Controls.InputMobile", "down", null, new[] { "TallaFen.TS.Controls.FixedButton" }),
            ("TallaFen.TS.Controls.InputMobile", "scoreboardButton", null, new[] { "TallaFen.TS.Controls.FixedButton" }),
            ("TallaFen.TS.UI.ControlsSceneUIBridge", "fireButton", "=TallaFen.TS.Controls.InputMobile.fire", null),
            ("TallaFen.TS.UI.ControlsSceneUIBridge", "aimButton", "=TallaFen.TS.Controls.InputMobile.aim", null),
            ("TallaFen.TS.UI.ControlsSceneUIBridge", "pauseButton", "=TallaFen.TS.Controls.InputMobile.pause", null),
            ("TallaFen.TS.UI.ControlsSceneUIBridge", "jumpButton", "=TallaFen.TS.Controls.InputMobile.jump", null),
            ("TallaFen.TS.UI.ControlsSceneUIBridge", "crouchButton", "=TallaFen.TS.Controls.InputMobile.down", null),
            ("TallaFen.TS.UI.ControlsSceneUIBridge", "scoreboardButton", "=TallaFen.TS.Controls.InputMobile.scoreboardButton", null),
            ("TallaFen.TS.UI.ControlsSceneUIBridge", "radarFullMapButton", null, new[] { "TallaFen.TS.Controls.FixedButton" }),
            ("TallaFen.TS.UI.ControlsSceneUIBridge", "defuseButton", null, new[] { "TallaFen.TS.Controls.FixedButton" }),
            // The team spawn lists: child 0 is the player card that the menu copies for each player.
            ("TallaFen.TS.UI.InGameUI", "ContainerRedTeamSpawn", null, new[] { "PlayerCard:UnityEngine.UI.Image" }),
            ("TallaFen.TS.UI.InGameUI", "ContainerBlueTeamSpawn", null, new[] { "PlayerCard:UnityEngine.UI.Image" }),
            // The current players' lists: each template is the first row under its team's content.
            ("TallaFen.TS.UI.PlayerListPanelController", "blueTeamTemplate", "blueTeamContent", null),
            ("TallaFen.TS.UI.PlayerListPanelController", "redTeamTemplate", "redTeamContent", null),
        };

        public static void Register()
        {
            var all = Table.Concat(MatchObjects).Concat(MenuObjects).ToArray();
            foreach (string scene in all.Select(s => s.Scene).Distinct())
            {
                string[][] objects = all.Where(s => s.Scene == scene).SelectMany(s => s.Objects).ToArray();
                // The dedicated server build holds only its gameplay scene.
                if (Application.isBatchMode && scene != GameScene)
                {
                    continue;
                }
                // An object whose first name is a path "Parent/Child" is a child of that root.
                var specs = objects.Select(o => (Path: PathOf(o), Names: o.Skip(PathOf(o) != null ? 1 : 0).ToArray()))
                    .Select(o => (o.Path, Types: o.Names.Select(n => Resolve(n.TrimStart('-'))).Where(t => t != null).ToArray(),
                        Off: o.Names.Where(n => n.StartsWith("-")).Select(n => Resolve(n.Substring(1))).Where(t => t != null).ToArray()))
                    .Where(o => o.Types.Length > 0).ToArray();
                // As in a scene file, children sit under their parent and switched-off scripts are off before anything wakes.
                SceneTable.Register(scene, () => SceneBuilder.Build(list =>
                {
                    GameObject[] roots = list.Select(c => c.gameObject).Distinct().ToArray();
                    for (int i = 0; i < specs.Length; i++)
                    {
                        foreach (Type off in specs[i].Off)
                        {
                            ((Behaviour)roots[i].GetComponent(off)).enabled = false;
                        }
                        GameObject parent = specs[i].Path != null ? roots.FirstOrDefault(r => r.name == specs[i].Path[0]) : null;
                        if (parent != null)
                        {
                            roots[i].name = specs[i].Path[1];
                            roots[i].transform.SetParent(parent.transform, false);
                        }
                    }
                    GivePrefabs(list);
                    Lay(list);
                }, list =>
                {
                    // What the scene file sets on its objects beyond blank fields, before they wake.
                    MatchData(scene, list);
                    InMatchData(scene, list);
                    PlayData(scene, list);
                    ItemsData(scene, list);
                    MenuData(scene, list);
                }, specs.Select(o => o.Types).ToArray()));
            }
        }

        private static void GivePrefabs(IList<Component> scene)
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

        private static void Lay(IList<Component> scene)
        {
            foreach ((string owner, string field, string place, string[] parts) in Layout.Concat(InMatchLayout).Concat(PlayLayout).Concat(MenuLayout))
            {
                foreach (Component c in scene.Where(x => x.GetType().FullName == owner).ToArray())
                {
                    if (place != null && place.StartsWith("="))
                    {
                        Component whole = scene.FirstOrDefault(x => x.GetType().FullName == place.Substring(1));
                        if (whole != null)
                        {
                            c.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(c, whole.gameObject);
                            continue;
                        }
                        int dot = place.LastIndexOf('.');
                        Component other = scene.FirstOrDefault(x => x.GetType().FullName == place.Substring(1, dot - 1));
                        FieldInfo f = c.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        FieldObject(other, place.Substring(dot + 1), null);
                        f.SetValue(c, other.GetType().GetField(place.Substring(dot + 1)).GetValue(other));
                        continue;
                    }
                    Transform t = FieldObject(c, field, parts?.FirstOrDefault(p => !p.Contains(":")));
                    if (place != null)
                    {
                        t.SetParent(place == "/" ? null : FieldObject(c, place, null), false);
                    }
                    foreach (string part in parts?.Where(p => p.Contains(":")) ?? Enumerable.Empty<string>())
                    {
                        var child = new GameObject(part.Split(':')[0], typeof(RectTransform));
                        child.transform.SetParent(t, false);
                        foreach (string type in part.Split(':')[1].Split('+'))
                        {
                            child.AddComponent(Resolve(type));
                        }
                    }
                }
            }
        }

        /// <summary>The object a field names, made as the scene file holds it (with that script, if given) when the field is empty.</summary>
        private static Transform FieldObject(Component owner, string field, string script)
        {
            FieldInfo f = owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            switch (f.GetValue(owner))
            {
                case GameObject go when go != null:
                    return go.transform;
                case Component c when c != null:
                    return c.transform;
            }
            var made = new GameObject(field, typeof(RectTransform));
            made.transform.SetParent(owner.transform, false);
            if (script != null)
            {
                made.AddComponent(Resolve(script));
            }
            Type type = f.FieldType;
            f.SetValue(owner, type == typeof(GameObject) ? made : typeof(Transform).IsAssignableFrom(type) ? made.transform
                : (object)(made.GetComponent(type) ?? made.AddComponent(type)));
            // A row of the field's own script is filled as the scene file's row is (its texts, images ...).
            if (script == null && typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                SceneBuilder.Fill(made.GetComponent(type), made.GetComponents<Component>(), 1);
            }
            return made.transform;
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
