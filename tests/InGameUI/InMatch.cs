using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using TallaFen.TS.UI;
using TallaFen.TS.Controls;
using UnityEngine.SceneManagement;
using Xunit;

namespace TallaFen.Tests.InGameUI
{
    /// <summary>
    /// Brings the client into a match as the program does: a user (with the admin level that the stand-in game
    /// server answers to check_dev from the store) whose stored session takes the program's start to the main
    /// menu; Play, the mode's button, Create server with the panel's own mode and map buttons, a name, Confirm;
    /// then the map that the room loads, with its in-match UI.
    /// </summary>
    internal static class InMatch
    {
        public static User Join(GameFixture fixture, int adminLevel = 0, string gameType = "TDM")
        {
            User user = Start.Client.NewUser(fixture);
            fixture.Store.SetAdminLevel(user.Id, adminLevel);
            Start.Client.LaunchInMenu(fixture, user);
            Menu menu = Menu.Instance;
            Assert.True(EngineLoop.RunUntil(() => menu.gameServer?.IsReadyToSend == true && PlayerStatusManager.Instance.IsGameServerDevKnown(), 10f),
                "no game server");
            Click(menu.playButton);
            Assert.True(EngineLoop.RunUntil(() => menu.gameModesCanvas.activeSelf && !menu.IsUiAnimating, 3f), "game modes not shown");
            Click(Button(menu.gameModesCanvas, gameType));
            Click(menu.createServerButton);
            Click(Button(menu.mapControllerRoom, gameType + "_CREATE"));
            Click(Button(menu.mapControllerRoom, "SAND_YARDS_CREATE"));
            menu.serverNameInputField.text = "ui_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Click(menu.createServerConfirmButton);
            GameManager gm = GameManager.instance;
            Assert.True(EngineLoop.RunUntil(() => MultiplayerNetwork.inRoom && SceneManager.GetActiveScene().name == "Sand Yards"
                && TallaFen.TS.UI.InGameUI.instance != null && !gm.IsMapLoadingScreenActive() && !gm.IsMapSceneLoadInProgress(), 15f), "map not shown");
            EngineLoop.RunFrames(10);
            return user;
        }

        /// <summary>A click on the menu as the player makes it: after the panel's slide (clicks during a slide are ignored).</summary>
        private static void Click(UnityEngine.UI.Button button)
        {
            EngineLoop.RunUntil(() => !Menu.Instance.IsUiAnimating, 3f);
            button.onClick.Invoke();
        }

        /// <summary>Buys a weapon in the in-match shop (the controls' shop button, the weapon's category, its card), which puts it in hand.</summary>
        public static TallaFen.TS.Player.PlayerWeaponManager Buy(int weaponId)
        {
            ShopMenu shop = ShopMenu.instance;
            Button(ControlsSceneUIBridge.Instance.gameObject, "openShopButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => shop.IsShopOpenForInput() && shop.WeaponCategoriesContent.childCount > 0, 3f), "shop not open");
            string name = GameManager.instance.AllGameWeapons[weaponId].WeaponName;
            Transform Card() => Enumerable.Range(0, shop.WeaponItemsContent.childCount).Select(i => shop.WeaponItemsContent.GetChild(i))
                .FirstOrDefault(c => c.gameObject.activeSelf && c.GetComponent<UnityEngine.UI.Text>().text == name);
            foreach (UnityEngine.UI.Button category in shop.WeaponCategoriesContent.GetComponentsInChildren<UnityEngine.UI.Button>())
            {
                category.onClick.Invoke();
                EngineLoop.RunFrames(5);
                if (Card() != null)
                    break;
            }
            Card().GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            shop.ShopCloseButton.onClick.Invoke();
            EngineLoop.RunFrames(15);
            var weapons = ((GameObject)MultiplayerNetwork.player.TagObject).GetComponent<TallaFen.TS.Player.PlayerWeaponManager>();
            Assert.Equal(weaponId, weapons.CurrentWeapon.GetComponent<TallaFen.TS.Player.PlayerWeapon>().WeaponID);
            return weapons;
        }

        /// <summary>Presses and lets go of Escape, which opens (or closes) the pause menu.</summary>
        public static void PressPause()
        {
            UnityEngine.InputSystem.Keyboard.current = new UnityEngine.InputSystem.Keyboard();
            UnityEngine.InputSystem.Keyboard.current.Press(UnityEngine.InputSystem.Key.Escape);
            EngineLoop.RunFrames(1);
            UnityEngine.InputSystem.Keyboard.current = null;
            EngineLoop.RunFrames(30);
        }

        /// <summary>A button that the in-match scene holds under the given object.</summary>
        public static UnityEngine.UI.Button Button(GameObject under, string name) =>
            under.transform.Find(name).GetComponent<UnityEngine.UI.Button>();

        /// <summary>The local player as GameManager spawns it, once the red team is picked on the spawn menu.</summary>
        public static TallaFen.TS.Player.PlayerStats Spawn()
        {
            GameManager gm = GameManager.instance;
            Assert.True(EngineLoop.RunUntil(() => gm.CanSpawn, 5f), "spawning not open");
            Button(TallaFen.TS.UI.InGameUI.instance.TDMSpawnMenu, "RedTeamButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => gm.IsAlive, 5f), "not spawned");
            EngineLoop.RunFrames(10);
            return ((GameObject)MultiplayerNetwork.player.TagObject).GetComponent<TallaFen.TS.Player.PlayerStats>();
        }

        /// <summary>
        /// A match message of the game server as its transport hands it on. The stand-in game server
        /// relays rooms but does not run match ends or bomb rounds, so what it would send is handed on here.
        /// </summary>
        public static void FromGameServer(JObject message) =>
            PlayerStatusManager.Instance.gameServerClient.on_received((string)message["type"], message);

        /// <summary>Every text shown under the object (active or not), for checks on what a panel says.</summary>
        public static string Texts(Component root) =>
            string.Join("|", root.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text));

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);
    }

    /// <summary>Another player's client in the local player's room: the project's UdpGameTransport on the stand-in game server.</summary>
    internal sealed class Peer
    {
        public readonly UdpGameTransport Transport = new UdpGameTransport();
        public readonly List<JObject> Received = new List<JObject>();
        public readonly User User;

        private readonly string _team;

        public Peer(GameFixture fixture, string team)
        {
            _team = team;
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            User = fixture.Store.AddUser(tag + "@test.example", "pw", "Q" + tag);
            string token = fixture.Store.CreateSession(User.Id);
            Transport.AddReceiveHandler((type, m) => { lock (Received) Received.Add(m); });
            new GameObject("Peer").AddComponent<PeerPump>().Transport = Transport;
            Transport.StartUdpGame("127.0.0.1", GameFixture.GameUdpPort, (ok, _) => Send(new JObject
                { ["type"] = "register_player", ["userId"] = User.Id, ["nickname"] = User.Nickname, ["token"] = token }));
            WaitFor("register_player_response");
            Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name, ["nickname"] = User.Nickname });
            WaitFor("gn_joined_room");
            Assert.True(EngineLoop.RunUntil(() => MultiplayerNetwork.FindPlayer(User.Id) != null, 4f), "peer not in the room");
            Send(new JObject { ["type"] = "gn_set_player_props", ["targetPlayerId"] = User.Id, ["props"] = new JObject { ["team"] = team } });
            Assert.True(EngineLoop.RunUntil(() => MultiplayerNetwork.FindPlayer(User.Id)?.GetTeam().ToString() == team, 4f), "peer has no team");
        }

        public void Send(JObject message) => Transport.SendServerMessage(message);

        /// <summary>The peer's body arrives in the room as a network object of the team model.</summary>
        public TallaFen.TS.Player.PlayerStats SpawnBody(Vector3 position)
        {
            int viewId = User.Id * 1000 + 1;
            Send(new JObject { ["type"] = "gn_instantiate", ["prefab"] = GameManager.instance.RedTeamPlayerModels[0].gameModel.name, ["viewId"] = viewId, ["subViewIds"] = new JArray(), ["group"] = 0,
                ["pos"] = new JArray(position.x, position.y, position.z), ["rot"] = new JArray(0f, 0f, 0f, 1f) });
            Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = viewId, ["method"] = "SyncPlayerTeam", ["target"] = "AllBuffered", ["buffered"] = true,
                ["senderId"] = User.Id, ["params"] = new JArray(_team == "red" ? 1 : 2, User.Id) });
            TallaFen.TS.Player.PlayerStats body = null;
            Assert.True(EngineLoop.RunUntil(() => (body = UnityEngine.Object.FindObjectsByType<TallaFen.TS.Player.PlayerStats>(FindObjectsSortMode.None)
                .FirstOrDefault(p => p.PlayerPhotonView != null && p.PlayerPhotonView.ownerId == User.Id)) != null, 4f), "no body of the peer");
            return body;
        }

        public JObject WaitFor(string type, Func<JObject, bool> match = null)
        {
            JObject found = null;
            Assert.True(EngineLoop.RunUntil(() =>
            {
                lock (Received)
                    found = Received.FirstOrDefault(m => (string)m["type"] == type && (match == null || match(m)));
                return found != null;
            }, 4f), "peer got no " + type);
            return found;
        }
    }

    /// <summary>Pumps the peer's received messages each frame, as the status manager does for its own transport.</summary>
    internal sealed class PeerPump : MonoBehaviour
    {
        public UdpGameTransport Transport;

        private void Update() => Transport.PollUdpPing();
    }
}
