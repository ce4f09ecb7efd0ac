// A match as the program reaches it: a stored session, the program's start up to the main menu, the menu's own
// buttons (Play, the mode's button, Create server with the panel's mode and map buttons, a name and Confirm), the
// map that GameManager loads for the room, and the in-match UI that the map brings. The scenes hold every piece of
// data (host/Scenes*.cs); the weapon ids are those of the scenes' weapon table.
using System;
using System.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Scenes = TallaFen.Host.Scenes;

namespace TallaFen.Tests.Gameplay
{
    using Hud = TallaFen.TS.UI.InGameUI;

    internal static class Match
    {
        public const int Knife = Scenes.Knife, Rifle = Scenes.Rifle, HeGrenade = Scenes.HeGrenade, Bomb = Scenes.Bomb,
            FlashGrenade = Scenes.FlashGrenade, SmokeGrenade = Scenes.SmokeGrenade;

        /// <summary>A new user whose session is stored, started as the program starts, up to the main menu with its game server connection.</summary>
        public static User Start(GameFixture fixture, bool phone = false)
        {
            string nick = "gp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return Start(fixture, fixture.Store.AddUser(nick + "@mail.test", "pw123456", nick), phone);
        }

        /// <summary>As the host starts it: on a desktop, or with phone set as on a phone (README's TS_PLATFORM=android).</summary>
        public static User Start(GameFixture fixture, User user, bool phone = false)
        {
            // The network layer's static state outlives a test (a new program would start without it).
            MultiplayerNetwork.PrepareForReconnect();
            SessionManager.SaveSession(user.Id, fixture.Store.CreateSession(user.Id), "manual", user.Nickname);
            LoadingScript.ResetForNewLoadingScene();
            Environment.SetEnvironmentVariable("TS_PLATFORM", phone ? "android" : null);
            try
            {
                Host.Program.Start(false);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TS_PLATFORM", null);
            }
            // The menu's start ends by resetting the matchmaking timer text.
            Assert.True(EngineLoop.RunUntil(() => Menu.Instance?.passTimeText.text == "0:00" && Menu.Instance.gameServer?.IsReadyToSend == true
                && PlayerStatusManager.Instance?.gameServerClient?.IsReadyToSend == true, 20f), "menu not up");
            return user;
        }

        /// <summary>A click as the player makes it: after the menu's panel slide ends (clicks during a slide are ignored).</summary>
        public static void Click(Button button)
        {
            EngineLoop.RunUntil(() => !Menu.Instance.IsUiAnimating, 20f);
            button.onClick.Invoke();
        }

        /// <summary>Play, then the mode's button on the game modes panel.</summary>
        public static Menu PickMode(string gameType)
        {
            Menu menu = Menu.Instance;
            Click(menu.playButton);
            Assert.True(EngineLoop.RunUntil(() => menu.gameModesCanvas.activeSelf && !menu.IsUiAnimating, 20f), "game modes not shown");
            Click(menu.gameModesCanvas.transform.Find(gameType).GetComponent<Button>());
            Assert.Equal(gameType, GameManager.instance.CurrentGameType.GameTypeLoadName);
            return menu;
        }

        /// <summary>
        /// From the program's start into a match of the game type: Play, the mode, Create server, the panel's mode and
        /// the button of the mode's map, a name, the bots (when asked for), Confirm; then the room's map is shown.
        /// </summary>
        public static GameManager Join(GameFixture fixture, string gameType, int bots = 0, bool phone = false, User user = null)
        {
            if (user == null)
                Start(fixture, phone);
            else
                Start(fixture, user, phone);
            Menu menu = PickMode(gameType);
            GameManager gm = GameManager.instance;
            string map = gm.MapList[gm.CurrentGameType.availableMapIndices[0]].MapName;
            Click(menu.createServerButton);
            Transform tab = menu.mapControllerRoom.transform;
            Click(tab.Find(gameType + "_CREATE").GetComponent<Button>());
            Click(tab.Find(map.ToUpper().Replace(" ", "_") + "_CREATE").GetComponent<Button>());
            menu.serverNameInputField.text = "gp_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            menu.addBotsToggle.isOn = bots > 0;
            menu.botCountInputField.text = bots > 0 ? bots.ToString() : "";
            Click(menu.createServerConfirmButton);
            return InMap();
        }

        /// <summary>Waits until the room's map is loaded and shown with its in-match UI.</summary>
        public static GameManager InMap()
        {
            GameManager gm = GameManager.instance;
            Func<bool> shown = () => MultiplayerNetwork.inRoom && SceneManager.GetActiveScene().name == (string)MultiplayerNetwork.room.CustomProperties["map"]
                && Hud.instance != null && !gm.IsMapLoadingScreenActive() && !gm.IsMapSceneLoadInProgress();
            // The room server (the test-server toggle on) repeats its join answer after 0.25 s of its wall clock: the map loads in real time as the program's does.
            Assert.True(PlayerPrefs.GetInt(MultiplayerSettings.UseTestServerPreferenceKey) == 1 ? Multiplayer.Net.RealtimeUntil(shown, 20f) : EngineLoop.RunUntil(shown, 20f), "map not shown");
            EngineLoop.RunFrames(10);
            return gm;
        }

        /// <summary>The first client bot that the master spawned.</summary>
        public static PlayerStats Bot()
        {
            PlayerStats Find() => UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None).FirstOrDefault(p => p.IsClientBot);
            EngineLoop.RunUntil(() => Find() != null, 20f);
            return Find();
        }

        /// <summary>Puts a bot, its brain and its legs (nav agent) switched off, standing in front of the local player at the given distance.</summary>
        public static PlayerStats TargetInFront(float distance)
        {
            PlayerStats bot = Bot();
            bot.GetComponent<ClientBotController>().enabled = false;
            bot.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = false;
            Transform me = LocalPlayer.transform;
            bot.transform.position = me.position + me.forward * distance;
            EngineLoop.RunFrames(100);
            return bot;
        }

        /// <summary>Puts fire down as the platform's player does: on a phone the on-screen fire button, on a desktop the left button of a new mouse (it points at the screen's centre).</summary>
        public static void PressFire()
        {
            if (Application.isMobilePlatform)
            {
                PlayerInputManager.instance.inputMobile.fire.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
                return;
            }
            Mouse.current = new Mouse();
            Mouse.current.Press(Mouse.current.leftButton);
        }

        /// <summary>Lets go of fire (on a desktop the mouse is then taken away).</summary>
        public static void ReleaseFire()
        {
            if (Application.isMobilePlatform)
            {
                PlayerInputManager.instance.inputMobile.fire.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));
            }
            else if (Mouse.current != null)
            {
                Mouse.current.Release(Mouse.current.leftButton);
                EngineLoop.RunFrames(1);
                Mouse.current = null;
            }
            EngineLoop.RunFrames(1);
        }

        /// <summary>Holds fire for the given game seconds.</summary>
        public static void HoldFire(float seconds)
        {
            PressFire();
            try
            {
                EngineLoop.RunFrames(Mathf.CeilToInt(seconds * 30f));
            }
            finally
            {
                ReleaseFire();
            }
        }

        /// <summary>On a phone: puts a finger on the on-screen joystick and pushes it fully in the direction (x right, y forward).</summary>
        public static Joystick PushStick(Vector2 direction)
        {
            Joystick stick = PlayerInputManager.instance.inputMobile.joystick;
            Vector2 centre = stick.transform.position;
            float radius = ((RectTransform)stick.transform).sizeDelta.x / 2f;
            stick.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null) { pointerId = 1, position = centre });
            stick.OnDrag(new UnityEngine.EventSystems.PointerEventData(null) { pointerId = 1, position = centre + direction.normalized * radius });
            return stick;
        }

        /// <summary>The local player's object once spawned.</summary>
        public static GameObject LocalPlayer => MultiplayerNetwork.player?.TagObject as GameObject;

        /// <summary>Clicks a team's button on the team spawn menu and waits for the player and his controls.</summary>
        public static PlayerStats ChooseTeam(bool red) => SpawnWith(Hud.instance.TDMSpawnMenu, red ? "RedTeamButton" : "BlueTeamButton");

        /// <summary>Clicks the spawn button of the deathmatch spawn menu (modes without teams) and waits for the player and his controls.</summary>
        public static PlayerStats Spawn() => SpawnWith(Hud.instance.DMSpawnMenu, "SpawnButton");

        private static PlayerStats SpawnWith(GameObject menu, string button)
        {
            Assert.True(EngineLoop.RunUntil(() => menu.activeInHierarchy && GameManager.instance.CanSpawn, 20f), menu.name + " not shown");
            menu.transform.Find(button).GetComponent<Button>().onClick.Invoke();
            // The controls stay frozen for the map's loading transition.
            EngineLoop.RunUntil(() => LocalPlayer != null && !PlayerInputManager.instance.FreezePlayerControls, 20f);
            EngineLoop.RunFrames(5);
            return LocalPlayer?.GetComponent<PlayerStats>();
        }

        /// <summary>A button of the on-screen controls (the controls scene's own object of that name).</summary>
        public static Button Control(string name) => ControlsSceneUIBridge.Instance.transform.Find(name).GetComponent<Button>();

        /// <summary>Buys a weapon in the in-match shop (its button on the controls, the weapon's category, its card) and takes it in hand.</summary>
        public static PlayerWeaponManager Buy(int weaponId)
        {
            ShopMenu shop = ShopMenu.instance;
            Control("openShopButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => shop.IsShopOpenForInput(), 20f), "shop not open");
            // The shop builds its category buttons and cards over its first frames.
            EngineLoop.RunFrames(30);
            string name = GameManager.instance.AllGameWeapons[weaponId].WeaponName;
            Transform Card() => Enumerable.Range(0, shop.WeaponItemsContent.childCount).Select(i => shop.WeaponItemsContent.GetChild(i))
                .FirstOrDefault(c => c.gameObject.activeSelf && c.GetComponent<Text>().text == name);
            foreach (Button category in shop.WeaponCategoriesContent.GetComponentsInChildren<Button>())
            {
                category.onClick.Invoke();
                EngineLoop.RunFrames(5);
                if (Card() != null)
                    break;
            }
            Card().GetComponent<Button>().onClick.Invoke();
            shop.ShopCloseButton.onClick.Invoke();
            EngineLoop.RunFrames(15);
            PlayerWeaponManager wm = LocalPlayer.GetComponent<PlayerWeaponManager>();
            Assert.Equal(weaponId, wm.CurrentWeapon.GetComponent<PlayerWeapon>().WeaponID);
            return wm;
        }

        /// <summary>Leaves the room (static network state outlives the test).</summary>
        public static void Leave()
        {
            if (MultiplayerNetwork.inRoom)
            {
                MultiplayerNetwork.LeaveRoom();
                EngineLoop.RunUntil(() => !MultiplayerNetwork.inRoom, 2f);
            }
        }
    }

    /// <summary>Around each match test: the shared fixture reset before; the engine's exceptions written out and the room left after.</summary>
    public abstract class MatchTestBase : IDisposable
    {
        protected readonly ITestOutputHelper _out;
        protected readonly GameFixture _fixture;

        protected MatchTestBase(GameFixture fixture, ITestOutputHelper output)
        {
            fixture.Reset();
            _fixture = fixture;
            _out = output;
        }

        public virtual void Dispose()
        {
            foreach (var e in EngineLoop.Exceptions) _out.WriteLine(e.ToString());
            Match.Leave();
        }
    }
}
