// The dedicated room server (UnityRoomUdpServer), created as its batch-mode start creates it, with
// two players' UdpGameTransports on loopback.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using Xunit;

namespace TallaFen.Tests.Multiplayer
{
    [Collection("Game")]
    public sealed class DedicatedServerTests
    {
        private readonly GameFixture _fixture;
        private readonly int _port;

        public DedicatedServerTests(GameFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                _port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            Environment.SetEnvironmentVariable("TS_GAME_UDP_PORT", _port.ToString());
            var serverObject = new GameObject("UnityRoomUdpServer");
            UnityEngine.Object.DontDestroyOnLoad(serverObject);
            serverObject.AddComponent<UnityRoomUdpServer>();
            EngineLoop.RunFrames(1);
        }

        private Peer Player(int adminLevel = 0) => Peer.Game(_fixture, Net.NewUser(_fixture, adminLevel), _port);

        [Fact]
        public void ServesRoomsRelaysAndKeepsTheTdmAndBombModeRooms()
        {
            Peer a = Player(), b = Player();
            a.Send(new JObject { ["type"] = "gn_get_room_list" });
            JArray rooms = (JArray)a.WaitFor("gn_room_list")["rooms"];
            Assert.Equal("TDM", (string)rooms.Single(r => (string)r["name"] == "tdm_public_sand_yards")["customProperties"]["gm"]);
            Assert.Equal("BM", (string)rooms.Single(r => (string)r["name"] == "bm_public_sand_yards_2")["customProperties"]["gm"]);

            a.Send(new JObject { ["type"] = "gn_create_room", ["roomName"] = "duel", ["maxPlayers"] = 2 });
            Assert.True((bool)a.WaitFor("gn_joined_room")["isCreator"]);
            b.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "duel" });
            Assert.Equal(2, ((JArray)b.WaitFor("gn_joined_room")["playerList"]).Count);
            a.WaitFor("gn_player_joined", m => (int)m["playerId"] == b.User.Id);
            a.Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = a.User.Id * 1000 + 1, ["method"] = "Hit", ["target"] = "Others", ["params"] = new JArray() });
            Assert.Equal(a.User.Id, (int)b.WaitFor("gn_rpc")["senderId"]);
            Peer c = Player();
            c.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "duel" });
            Assert.Equal("Room full", (string)c.WaitFor("gn_join_room_failed")["message"]);

            b.Send(new JObject { ["type"] = "gn_leave_room" });
            b.WaitFor("gn_left_room");
            a.WaitFor("gn_player_left", m => (int)m["playerId"] == b.User.Id);
            b.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "bm_public_sand_yards_2" });
            Assert.Equal("BM", (string)b.WaitFor("gn_joined_room", m => (string)m["roomName"] != "duel")["roomProperties"]["gm"]);
            b.WaitFor("gn_bm_state");
        }

        [Fact]
        public void DevStatusAndDevActionsAreAuthorisedByTheDevAuthService()
        {
            Peer admin = Player(adminLevel: 2), plain = Player();
            admin.Send(new JObject { ["type"] = "check_dev" });
            plain.Send(new JObject { ["type"] = "check_dev" });
            Assert.Equal(2, (int)admin.WaitFor("dev_status")["adminLevel"]);
            Assert.Equal(0, (int)plain.WaitFor("dev_status")["adminLevel"]);

            foreach (Peer p in new[] { admin, plain })
                p.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "bm_public_sand_yards_2" });
            plain.WaitFor("gn_joined_room");
            admin.WaitFor("gn_joined_room");
            var action = new JObject { ["type"] = "dev_mod_action", ["action"] = "bm_set_phase", ["phase"] = "active" };
            plain.Send(action);
            Assert.Equal("forbidden", (string)plain.WaitFor("dev_mod_response")["error"]);
            admin.Send(action);
            Assert.True((bool)admin.WaitFor("dev_mod_response")["ok"]);
            plain.WaitFor("gn_bm_state", m => (string)m["phase"] == "active");
        }
    }
}
