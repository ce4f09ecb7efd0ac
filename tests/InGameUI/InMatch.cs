using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using TallaFen.TS.Controls;
using UnityEngine;
using UnityEngine.SceneManagement;
using TallaFen.TS.Items;
using Xunit;

namespace TallaFen.Tests.InGameUI
{
    /// <summary>
    /// Brings the client into a match as the program does: a signed-in session, the status manager's
    /// game-server connection (register_player, check_dev), the map scene with GameManager, a room on
    /// the stand-in game server, and the in-match UI scene that the map load adds.
    /// </summary>
    internal static class InMatch
    {
        public static User SignIn(GameFixture fixture, int adminLevel = 0)
        {
            MultiplayerNetwork.PrepareForReconnect();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            User user = fixture.Store.AddUser(tag + "@test.example", "pw", "P" + tag);
            fixture.Store.SetAdminLevel(user.Id, adminLevel);
            SessionManager.SaveSession(user.Id, fixture.Store.CreateSession(user.Id), "email", user.Nickname);
            PlayerStatusManager psm = PlayerStatusManager.EnsureExists();
            EngineLoop.RunFrames(1);
            psm.EnsureSessionServicesReady();
            Assert.True(EngineLoop.RunUntil(() => psm.IsGameServerDevKnown(), 5f), "no dev_status from the game server");
            return user;
        }

        /// <summary>
        /// Joins a room of the given game type on the map scene "Sand Yards": GameManager (DDOL) gets the
        /// map and game type lists its scene file holds, and OnJoinedRoom loads the map, the in-match UI
        /// (which loads the controls) and the markers.
        /// </summary>
        public static User Join(GameFixture fixture, int adminLevel = 0, string gameType = "TDM")
        {
            User user = SignIn(fixture, adminLevel);
            SceneManager.LoadSceneNow("Sand Yards");
            EngineLoop.RunFrames(2);
            GameManager gm = GameManager.instance;
            var props = new ExitGames.Client.Photon.Hashtable { { "map", "Sand Yards" }, { "mapIndex", 0 }, { "gm", gameType } };
            MultiplayerNetwork.JoinOrCreateRoom("room_" + user.Id, new RoomOptions { MaxPlayers = 10, CustomRoomProperties = props }, null);
            Assert.True(EngineLoop.RunUntil(() => TallaFen.TS.UI.InGameUI.instance != null && !gm.IsMapSceneLoadInProgress(), 10f), "no InGameUI");
            EngineLoop.RunFrames(5);
            return user;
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

        /// <summary>
        /// The local player as GameManager spawns it: the team's model (a prefab with the player's
        /// scripts), a spawn point and a rifle (weapon 0) from the weapon table, as the map and
        /// GameManager's scene data hold them; then the red team is picked on the spawn menu.
        /// </summary>
        public static TallaFen.TS.Player.PlayerStats Spawn()
        {
            GameManager gm = PlayerModels();
            Assert.True(EngineLoop.RunUntil(() => gm.CanSpawn, 5f), "spawning not open");
            Button(TallaFen.TS.UI.InGameUI.instance.TDMSpawnMenu, "RedTeamButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => gm.IsAlive, 5f), "not spawned");
            var stats = ((GameObject)MultiplayerNetwork.player.TagObject).GetComponent<TallaFen.TS.Player.PlayerStats>();
            stats.PlayerWeaponManager.GiveWeapon(0);
            stats.PlayerWeaponManager.EquipWeaponByID(0);
            EngineLoop.RunFrames(10);
            return stats;
        }

        /// <summary>What GameManager spawns the local player from: the teams' model, spawn points and the rifle.</summary>
        public static GameManager PlayerModels()
        {
            GameManager gm = GameManager.instance;
            GameObject model = SceneBuilder.Prefab("PlayerRed", typeof(TallaFen.TS.Multiplayer.NetworkView), typeof(CharacterController),
                typeof(TallaFen.TS.Player.PlayerStats), typeof(TallaFen.TS.Player.PlayerMovementController), typeof(TallaFen.TS.Player.PlayerWeaponManager),
                typeof(TallaFen.TS.Player.PlayerThirdPersonController), typeof(TallaFen.TS.Player.PlayerInteractables));
            model.GetComponent<TallaFen.TS.Player.PlayerMovementController>().PlayerCamera.gameObject.AddComponent<Camera>();
            // The model keeps its weapon manager and interactables off; SpawnPlayer turns the local player's on.
            model.GetComponent<TallaFen.TS.Player.PlayerWeaponManager>().enabled = false;
            model.GetComponent<TallaFen.TS.Player.PlayerInteractables>().enabled = false;
            Resources.Register("PlayerRed", model);
            gm.RedTeamPlayerModels = gm.BlueTeamPlayerModels = new[] { new PlayerModelPair { gameModel = model } };
            gm.RedTeamModelChances = gm.BlueTeamModelChances = new[] { 1f };
            gm.RedTeamSpawns = gm.BlueTeamSpawns = new[] { new GameObject("RedSpawn") };
            var rifle = ScriptableObject.CreateInstance<WeaponDefinition>();
            rifle.weapon = new Weapon { WeaponName = "AK-47", WeaponType = WeaponClass.Rifle,
                FirstPersonPrefab = SceneBuilder.Prefab("AK-47", typeof(TallaFen.TS.Player.PlayerWeapon)) };
            gm.weaponAssets = new[] { rifle };
            gm.RebuildRuntimeWeaponTable();
            return gm;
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
            Send(new JObject { ["type"] = "gn_instantiate", ["prefab"] = "PlayerRed", ["viewId"] = viewId, ["subViewIds"] = new JArray(), ["group"] = 0,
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
