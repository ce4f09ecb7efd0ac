// A part of the host's scene table: the menu's, the account's and the social views' data, rows and the buttons that only a scene file wires.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.Controls;
using TallaFen.TS.Profile;
using TallaFen.TS.Ranks;
using TallaFen.TS.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        private static readonly (string Scene, string[][] Objects)[] MenuObjects =
        {
            ("Loading", new[]
            {
                // The persistent status manager with the menu's music (LoadingScript starts the preloader's loop through it).
                new[] { "TallaFen.TS.Multiplayer.PlayerStatusManager" },
                // The loading screen's tips and the image that the content folder beside the game gives.
                new[] { "TeacherMessageManager" },
                new[] { "ApplyFiles", "UnityEngine.UI.Image" },
            }),
        };

        private static readonly (string Owner, string Field, string Place, string[] Parts)[] MenuLayout =
        {
            // The gold pass purchase panel is a UI panel (its open animation scales its RectTransform).
            ("TallaFen.TS.UI.BattlePassPanelController", "goldPassPurchasePanel", null, null),
        };

        // The ranks of the solo and the duo rating: name and MMR range (both ends inclusive).
        private static readonly (string Name, int Min, int Max)[] RankTable =
        {
            ("Бронза", 0, 999), ("Серебро", 1000, 1499), ("Золото", 1500, 1999), ("Платина", 2000, 2499), ("Алмаз", 2500, int.MaxValue),
        };

        // The loading screen's tips: who says it, what, and how often.
        private static readonly (string Name, string Text, float Weight)[] TipTable =
        {
            ("Инструктор", "Клан создаётся за 500 G: вкладка «Кланы».", 1f),
            ("Инструктор", "Откройте карточку друга, чтобы позвать его в своё лобби.", 1f),
            ("Инструктор", "Звание в рейтинге зависит от MMR: побеждайте в рейтинговых матчах.", 1f),
        };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void MenuData(string scene, IList<Component> objects)
        {
            if (scene == "Loading")
            {
                LoadingData(objects);
            }
            if (scene == "MainMenu")
            {
                MainMenuData(objects);
            }
        }

        private static void LoadingData(IList<Component> objects)
        {
            LoadingScript loading = objects.OfType<LoadingScript>().First();
            SetSceneField(loading, "vkClientId", "51000000");
            // The match manager's map loading screen is stored hidden (a map load shows it; while it shows, the menu's ping is not measured).
            objects.OfType<TallaFen.TS.Gameplay.GameManager>().First().LoadingScreenPanel.SetActive(false);
            // The two loading backgrounds, blank placeholders of the art.
            loading.loadingBackgroundSprites = new[] { MenuSprite(), MenuSprite() };

            TeacherMessageManager tips = objects.OfType<TeacherMessageManager>().First();
            GameObject tipName = SceneChild(tips.transform, "TeacherName", typeof(Text));
            GameObject tipText = SceneChild(tips.transform, "TeacherMessage", typeof(Text));
            tips.teacherMessages = TipTable.Select(t => new TeacherMessageObject
            {
                teacherName = t.Name, messageText = t.Text, probability = t.Weight, nameTextObject = tipName, messageTextObject = tipText,
            }).ToList();

            ApplyFiles content = objects.OfType<ApplyFiles>().First();
            SetSceneField(content, "fileType", ApplyFiles.FileType.Image);
            SetSceneField(content, "filePath", "loading.png");
            SetSceneField(content, "targetObject", content.gameObject);
        }

        private static void MainMenuData(IList<Component> objects)
        {
            Menu menu = objects.OfType<Menu>().First();
            // The group that hides the menu's tree during a match sits on the menu's root.
            menu.menuVisibilityGroup = menu.gameObject.AddComponent<CanvasGroup>();
            // The Play button animator's controller parameters: the search flag and the found-match trigger.
            menu.playButtonAnimator.SetBool("IsSearching", false);
            menu.playButtonAnimator.ResetTrigger("Match");

            RankManager ranks = objects.OfType<RankManager>().First();
            ranks.mmRanks = RankTable.Select(r => new Rank { name = r.Name, minMMR = r.Min, maxMMR = r.Max, sprite = MenuSprite() }).ToList();
            ranks.duoRanks = RankTable.Select(r => new Rank { name = r.Name, minMMR = r.Min, maxMMR = r.Max, sprite = MenuSprite() }).ToList();

            // The buttons of the four gold packages, in the order of GoldPurchaseManager's options.
            GoldPurchaseManager gold = objects.OfType<GoldPurchaseManager>().First();
            gold.packageButtons = Enumerable.Range(1, 4).Select(i => SceneButton(gold.transform, "GoldPackage" + i)).ToArray();

            // The friends panel's popup (the menu takes the friends panel's): its canvas holds the hidden blocker
            // that catches a click beside the popup; the row template is a button with its label and separator.
            FriendsController friends = objects.OfType<FriendsController>().First();
            friends.friendPopupMenuPrefab = menu.friendPopupMenuPrefab;
            friends.popupBlocker.transform.SetParent(friends.popupCanvas.transform, false);
            (menu.friendPopupCanvas, menu.friendPopupBlocker) = (friends.popupCanvas, friends.popupBlocker);
            RectTransform row = menu.friendPopupMenuPrefab.row;
            row.gameObject.AddComponent<Image>();
            row.gameObject.AddComponent<Button>();
            SceneChild(row, "PopupText", typeof(Text));
            SceneChild(row, "PopupLine", typeof(Image));

            // The game settings list: the FPS counter's row (its label and toggle), which the editor copies for the rows it adds.
            MobileUIButtonEditor settings = objects.OfType<MobileUIButtonEditor>().First();
            GameObject fpsRow = SceneChild(menu.gameSettingsPanel.transform, "ShowFpsSetting");
            SceneChild(fpsRow.transform, "Label", typeof(Text));
            settings.showFpsToggle.transform.SetParent(fpsRow.transform, false);
            // The audio settings: the music volume's row, under which the footstep setting goes, and the reset button.
            menu.musicVolumeSlider.transform.SetParent(SceneChild(menu.audioSettingsPanel.transform, "GameMusicVolume").transform, false);
            SceneButton(menu.audioSettingsPanel.transform, "ResetAudioSettingsButton").onClick.AddPersistentListener(menu, nameof(Menu.ResetAudioSettings));

            // The support text with the player's id (LinkClickHandler puts the id in place of the placeholder).
            LinkClickHandler link = objects.OfType<LinkClickHandler>().First();
            ((TextMeshProUGUI)SceneField(link, "textMeshPro").GetValue(link)).text = "Ваш ID: <link=\"userId\">{укажите ID}</link>";

            // The back key closes the dialogs over the main panel, the upper one first (Menu navigates the panels itself).
            objects.OfType<EscapeBackHandler>().First().actions = new List<EscapeBackHandler.EscapeAction>
            {
                EscapeAction(menu.lobbyTypeSelectDialog, menu.closeLobbyTypeDialogButton, 1),
                EscapeAction(menu.lobbyInviteDialog, menu.lobbyInviteCloseButton, 2),
            };

            // The clan's name and tag are buttons: an admin renames the clan by clicking them.
            ClanController clan = objects.OfType<ClanController>().First();
            clan.clanNameText.gameObject.AddComponent<Button>();
            clan.clanTagText.gameObject.AddComponent<Button>();

            // The mouse sensitivity slider spans the range that its script keeps (0 to 4) and calls it on each change.
            ChangeMouseSensivety mouse = objects.OfType<ChangeMouseSensivety>().First();
            (mouse.slider.minValue, mouse.slider.maxValue) = (0f, 4f);
            mouse.slider.onValueChanged.AddPersistentListener(mouse, nameof(ChangeMouseSensivety.ChangeSensivaty));

            // The buttons that only the scene file wires.
            SceneButton(menu.confirmController.transform, "RejectMatchButton").onClick.AddPersistentListener(menu, nameof(Menu.RejectMatch));
            ProfileManager profile = objects.OfType<ProfileManager>().First();
            SceneButton(profile.profilePanel.transform, "ChangeNameButton").onClick.AddPersistentListener(profile, nameof(ProfileManager.OpenNameChangeDialog));
            ProfileController profileView = objects.OfType<ProfileController>().First();
            SceneButton(profileView.transform, "ReturnToOwnProfileButton").onClick.AddPersistentListener(profileView, nameof(ProfileController.ReturnToOwnProfile));
            SceneButton(friends.transform, "RefreshFriendsButton").onClick.AddPersistentListener(friends, nameof(FriendsController.RequestFriendsRefresh));
            // A clan row's join/apply button calls its own row (each copy of the prefab calls the copy).
            foreach (GameObject clanRow in new[] { menu.clanItemPrefab, objects.OfType<ClanListManager>().First().clanItemPrefab })
            {
                ClanItem item = clanRow.GetComponent<ClanItem>();
                item.joinOrApplyButton.onClick.AddPersistentListener(item, nameof(ClanItem.OnJoinOrApplyButtonClicked));
            }
        }

        /// <summary>A dialog on its own canvas (drawn in this order) that the back key closes with this button.</summary>
        private static EscapeBackHandler.EscapeAction EscapeAction(GameObject dialog, Button close, int order)
        {
            Canvas canvas = dialog.AddComponent<Canvas>();
            (canvas.overrideSorting, canvas.sortingOrder) = (true, order);
            return new EscapeBackHandler.EscapeAction { button = close, parents = new[] { dialog }, canvas = canvas };
        }

        /// <summary>A child object that the scene file lays out under this parent, with these components.</summary>
        private static GameObject SceneChild(Transform parent, string name, params System.Type[] components)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent, false);
            foreach (System.Type type in components)
            {
                child.AddComponent(type);
            }
            return child;
        }

        /// <summary>A button that the scene file lays out under this parent (its calls are wired by the caller).</summary>
        private static Button SceneButton(Transform parent, string name)
        {
            return SceneChild(parent, name, typeof(Image), typeof(Button)).GetComponent<Button>();
        }

        /// <summary>A blank placeholder of a sprite that the scene file holds.</summary>
        private static Sprite MenuSprite()
        {
            return Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>A serialized field that the script keeps private, as the scene file sets it.</summary>
        private static void SetSceneField(object owner, string field, object value)
        {
            SceneField(owner, field).SetValue(owner, value);
        }

        private static FieldInfo SceneField(object owner, string field)
        {
            return owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }
    }
}
