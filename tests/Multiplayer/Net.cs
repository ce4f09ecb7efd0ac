// Test support of the multiplayer tests: a signed-in player whose PlayerStatusManager brings the
// online services up, and a second player's client (the project's UdpGameTransport) that the test drives.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using Xunit;

namespace TallaFen.Tests.Multiplayer
{
    internal static class Net
    {
        public static User NewUser(GameFixture fixture, int adminLevel = 0)
        {
            string nick = "mp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return fixture.Store.AddUser(nick + "@test.example", "pw", nick, adminLevel);
        }

        /// <summary>Signs a new user in as the sign-in screen does and lets the status manager connect everything.</summary>
        public static PlayerStatusManager SignIn(GameFixture fixture, out User user, int adminLevel = 0)
        {
            MultiplayerNetwork.PrepareForReconnect();
            user = NewUser(fixture, adminLevel);
            SessionManager.SaveSession(user.Id, fixture.Store.CreateSession(user.Id), "email", user.Nickname);
            PlayerStatusManager psm = PlayerStatusManager.EnsureExists();
            Assert.True(EngineLoop.RunUntil(() => psm.webSocketClient?.IsReadyToSend == true && psm.gameServerClient?.IsReadyToSend == true
                && psm.donationServerClient?.IsReadyToSend == true && psm.IsGameServerDevKnown(), 20f), "services not connected");
            return psm;
        }

        /// <summary>What GameManager does once the joined room's map is up: the room messages held back until then are applied.</summary>
        public static void MapLoaded()
        {
            Type handler = typeof(MultiplayerNetwork).Assembly.GetType("TallaFen.TS.Multiplayer.MultiplayerHandler");
            handler.GetMethod("FlushLateJoinQueue").Invoke(null, null);
            Until(() => (bool)handler.GetProperty("IsLateJoinFlushed").GetValue(null), "late-join queue not flushed");
        }

        /// <summary>Runs frames, pumping the given clients, until the condition holds (within 20 s, time for the servers' answers on a loaded machine).</summary>
        public static void Until(Func<bool> condition, string what, params Peer[] peers)
        {
            Assert.True(EngineLoop.RunUntil(() =>
            {
                foreach (Peer peer in peers)
                    peer.Transport.PollUdpPing();
                return condition();
            }, 20f), what);
        }

        /// <summary>Runs frames as the engine does in real time (each frame as long as the wall clock's), until the condition holds.</summary>
        public static bool RealtimeUntil(Func<bool> condition, float seconds)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(10);
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.Step((float)(now - last));
                last = now;
                if (condition())
                    return true;
            }
            return condition();
        }
    }

    /// <summary>A match test on the room server: `host -- server` started before it and stopped after, and the menu's
    /// test-server toggle on, as the settings stored it (it applies at the next start).</summary>
    public abstract class RoomServerMatchTestBase : Gameplay.MatchTestBase
    {
        private readonly RoomServerProcess _server;

        protected RoomServerMatchTestBase(GameFixture fixture, Xunit.Abstractions.ITestOutputHelper output) : base(fixture, output)
        {
            _server = new RoomServerProcess();
            PlayerPrefs.SetInt(MultiplayerSettings.UseTestServerPreferenceKey, 1);
        }

        public override void Dispose()
        {
            base.Dispose();
            _server.Dispose();
        }
    }

    /// <summary>
    /// The project's own room server as README starts it, `host -- server`, in a process of its own pointed at the
    /// fixture's servers (the environment that the fixture set); it listens on its default port.
    /// </summary>
    internal sealed class RoomServerProcess : IDisposable
    {
        private readonly Process _process;

        public RoomServerProcess()
        {
            var start = new ProcessStartInfo("dotnet")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "server" },
            };
            start.Environment.Remove("TS_GAME_UDP_PORT");
            start.Environment["TS_LOG_LEVEL"] = "log";
            start.Environment["TS_DATA_DIR"] = Path.Combine(Path.GetTempPath(), "ts-room-server-" + Guid.NewGuid().ToString("N"));
            var listening = new ManualResetEventSlim();
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("[UnityRoomServer] Listening on"))
                    listening.Set();
            };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "room server not listening");
        }

        public void Dispose()
        {
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>Another player's client: a UdpGameTransport on the game server (UDP) or the social socket.</summary>
    internal sealed class Peer
    {
        public readonly UdpGameTransport Transport = new UdpGameTransport();
        public readonly List<JObject> Received = new List<JObject>();
        public readonly User User;
        private readonly string _token;

        private Peer(GameFixture fixture, User user)
        {
            User = user;
            _token = fixture.Store.CreateSession(user.Id);
            Transport.AddReceiveHandler((type, message) => Received.Add(message));
        }

        public static Peer Game(GameFixture fixture, User user, int port = GameFixture.GameUdpPort)
        {
            var peer = new Peer(fixture, user);
            peer.Transport.StartUdpGame("127.0.0.1", port, (ok, _) => peer.Register());
            peer.WaitFor("register_player_response");
            return peer;
        }

        public static Peer Social(GameFixture fixture, User user)
        {
            var peer = new Peer(fixture, user);
            peer.Transport.StartServer("ws://127.0.0.1:" + GameFixture.SocialPort, (ok, _) => peer.Register());
            peer.WaitFor("register_player_response");
            return peer;
        }

        private void Register()
        {
            Send(new JObject { ["type"] = "register_player", ["userId"] = User.Id, ["nickname"] = User.Nickname, ["token"] = _token });
        }

        public void Send(JObject message)
        {
            Transport.SendServerMessage(message);
        }

        /// <summary>Joins the room and sends its body in, as the other player's client spawns it: the scene's player model at the position (the room
        /// server puts it at its team's spawn), on its team.</summary>
        public GameObject JoinWithBody(string room, MultiplayerTeams.Team team, Vector3 position)
        {
            Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = room, ["nickname"] = User.Nickname });
            WaitFor("gn_joined_room");
            Send(new JObject { ["type"] = "gn_set_player_props", ["targetPlayerId"] = User.Id, ["props"] = new JObject { ["team"] = team.ToString() } });
            return Body(team, position, User.Id * 1000 + 1);
        }

        /// <summary>His respawn as his client makes it: the old body destroyed, a new one sent in (the room server puts it at his team's spawn), and its life state.</summary>
        public GameObject Respawn(GameObject old, MultiplayerTeams.Team team)
        {
            int viewId = old.GetComponent<NetworkView>().viewID;
            Send(new JObject { ["type"] = "gn_destroy", ["viewId"] = viewId, ["ownerId"] = User.Id });
            GameObject body = Body(team, Vector3.zero, viewId + 1);
            Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = viewId + 1, ["method"] = "RPC_ServerPlayerLifeState", ["target"] = "Others", ["buffered"] = false,
                ["senderId"] = User.Id, ["params"] = new JArray(MultiplayerStream.SerializeValue(true)) });
            return body;
        }

        private GameObject Body(MultiplayerTeams.Team team, Vector3 position, int viewId)
        {
            Send(new JObject { ["type"] = "gn_instantiate", ["prefab"] = TallaFen.TS.Gameplay.GameManager.instance.RedTeamPlayerModels[0].gameModel.name,
                ["viewId"] = viewId, ["subViewIds"] = new JArray(), ["group"] = 0,
                ["pos"] = new JArray(position.x, position.y, position.z), ["rot"] = new JArray(0f, 0f, 0f, 1f) });
            Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = viewId, ["method"] = "SyncPlayerTeam", ["target"] = "AllBuffered", ["buffered"] = true,
                ["senderId"] = User.Id, ["params"] = new JArray((int)team, User.Id) });
            Net.Until(() => NetworkView.Find(viewId) != null, "no body of the other player", this);
            return NetworkView.Find(viewId).gameObject;
        }

        /// <summary>The first message of that type (and match) received so far, waiting for it.</summary>
        public JObject WaitFor(string type, Func<JObject, bool> match = null)
        {
            JObject found = null;
            Net.Until(() => (found = Received.FirstOrDefault(m => (string)m["type"] == type && (match == null || match(m)))) != null,
                "no " + type, this);
            return found;
        }
    }
}
