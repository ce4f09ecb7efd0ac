using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using Xunit;

namespace TallaFen.Tests.InGameUI
{
    /// <summary>
    /// Brings the client into a match as the program does (Gameplay's Match.Join: the program's start, the menu's
    /// mode, Create server with the panel's own buttons, the map that the room loads with its in-match UI); then
    /// the player's admin level is the one that the stand-in game server answers to check_dev from the store.
    /// </summary>
    internal static class InMatch
    {
        public static User Join(GameFixture fixture, int adminLevel = 0, string gameType = "TDM", bool phone = false)
        {
            Gameplay.Match.Join(fixture, gameType, phone: phone);
            User user = fixture.Store.GetUser(SessionManager.UserId);
            fixture.Store.SetAdminLevel(user.Id, adminLevel);
            Assert.True(EngineLoop.RunUntil(() => PlayerStatusManager.Instance.IsGameServerDevKnown() && DevModAccess.AdminLevel == adminLevel, 20f),
                "no dev_status from the game server");
            return user;
        }

        /// <summary>Presses and lets go of Escape (a phone's back button), which opens (or closes) the pause menu.</summary>
        public static void PressPause()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current = new UnityEngine.InputSystem.Keyboard();
            keyboard.Press(UnityEngine.InputSystem.Key.Escape);
            EngineLoop.RunFrames(1);
            keyboard.Release(UnityEngine.InputSystem.Key.Escape);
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
            Assert.True(EngineLoop.RunUntil(() => MultiplayerNetwork.FindPlayer(User.Id) != null, 20f), "peer not in the room");
            Send(new JObject { ["type"] = "gn_set_player_props", ["targetPlayerId"] = User.Id, ["props"] = new JObject { ["team"] = team } });
            Assert.True(EngineLoop.RunUntil(() => MultiplayerNetwork.FindPlayer(User.Id)?.GetTeam().ToString() == team, 20f), "peer has no team");
        }

        public void Send(JObject message) => Transport.SendServerMessage(message);

        /// <summary>The peer's body arrives in the room as a network object of the team model; it is handed back once its SyncPlayerTeam call has set its team.</summary>
        public TallaFen.TS.Player.PlayerStats SpawnBody(Vector3 position)
        {
            int viewId = User.Id * 1000 + 1;
            Send(new JObject { ["type"] = "gn_instantiate", ["prefab"] = GameManager.instance.RedTeamPlayerModels[0].gameModel.name, ["viewId"] = viewId, ["subViewIds"] = new JArray(), ["group"] = 0,
                ["pos"] = new JArray(position.x, position.y, position.z), ["rot"] = new JArray(0f, 0f, 0f, 1f) });
            Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = viewId, ["method"] = "SyncPlayerTeam", ["target"] = "AllBuffered", ["buffered"] = true,
                ["senderId"] = User.Id, ["params"] = new JArray(_team == "red" ? 1 : 2, User.Id) });
            TallaFen.TS.Player.PlayerStats body = null;
            Assert.True(EngineLoop.RunUntil(() => (body = UnityEngine.Object.FindObjectsByType<TallaFen.TS.Player.PlayerStats>(FindObjectsSortMode.None)
                .FirstOrDefault(p => p.PlayerPhotonView != null && p.PlayerPhotonView.ownerId == User.Id)) != null && body.PlayerTeam.ToString() == _team, 20f), "no body of the peer");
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
            }, 20f), "peer got no " + type);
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
