// The project's own room server (UnityRoomUdpServer) as `host -- server` starts it: batch mode, its gameplay scene
// "Sand Yards" with the map's GameManager, the server made by its start-up method, on the port that the shipped
// multiplayer settings name; players are the project's UdpGameTransports on loopback.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TallaFen.Tests.Multiplayer
{
    /// <summary>
    /// Sharing the "Game" collection keeps these tests from running alongside the other engine
    /// tests on the same fixture.
    /// </summary>
    [Collection("Game")]
    public sealed class DedicatedServerTests : IDisposable
    {
        private readonly GameFixture _fixture;

        public DedicatedServerTests(GameFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
            // Clearing the port variable keeps the server on its default port, the
            // TestServerUdpPort that Player connects to.
            Environment.SetEnvironmentVariable("TS_GAME_UDP_PORT", null);
            Host.Program.Start(true);
            // The constructor blocks for up to 20 s until a UnityRoomUdpServer exists, so each
            // test begins with the server already made.
            Assert.True(EngineLoop.RunUntil(() => UnityEngine.Object.FindAnyObjectByType<UnityRoomUdpServer>() != null, 20f), "no room server");
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            // The start turned batch mode on; it is switched back off so later tests in the
            // collection don't run in batch mode.
            Application.isBatchMode = false;
        }

        /// <summary>
        /// Each call makes a new user with its own session and returns only once the server has
        /// answered that user's registration over UDP.
        /// </summary>
        private Peer Player(int adminLevel = 0) => Peer.Game(_fixture, Net.NewUser(_fixture, adminLevel), MultiplayerSettings.LoadFromResources().TestServerUdpPort);

        [Fact]
        public void ServesRoomsRelaysAndKeepsTheTdmAndBombModeRooms()
        {
            Assert.Equal("Sand Yards", SceneManager.GetActiveScene().name);
            Peer a = Player(), b = Player();
            a.Send(new JObject { ["type"] = "gn_get_room_list" });
            JArray rooms = (JArray)a.WaitFor("gn_room_list")["rooms"];
            // Single fails if the list holds no room of that name or more than one; the server
            // must offer both public rooms, each marked with its mode in "gm".
            Assert.Equal("TDM", (string)rooms.Single(r => (string)r["name"] == "tdm_public_sand_yards")["customProperties"]["gm"]);
            Assert.Equal("BM", (string)rooms.Single(r => (string)r["name"] == "bm_public_sand_yards_2")["customProperties"]["gm"]);

            a.Send(new JObject { ["type"] = "gn_create_room", ["roomName"] = "duel", ["maxPlayers"] = 2 });
            Assert.True((bool)a.WaitFor("gn_joined_room")["isCreator"]);
            b.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "duel" });
            // The list must count two players, a and b.
            Assert.Equal(2, ((JArray)b.WaitFor("gn_joined_room")["playerList"]).Count);
            a.WaitFor("gn_player_joined", m => (int)m["playerId"] == b.User.Id);
            // The view id follows the scheme Peer.Body uses for a player's first view, user id
            // times 1000 plus one (user 42 gives 42001); with target "Others", only b receives it,
            // stamped with a's id.
            a.Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = a.User.Id * 1000 + 1, ["method"] = "Hit", ["target"] = "Others", ["params"] = new JArray() });
            Assert.Equal(a.User.Id, (int)b.WaitFor("gn_rpc")["senderId"]);
            Peer c = Player();
            c.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "duel" });
            // maxPlayers was 2, so the third player is refused.
            Assert.Equal("Room full", (string)c.WaitFor("gn_join_room_failed")["message"]);

            b.Send(new JObject { ["type"] = "gn_leave_room" });
            b.WaitFor("gn_left_room");
            a.WaitFor("gn_player_left", m => (int)m["playerId"] == b.User.Id);
            b.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "bm_public_sand_yards_2" });
            // The filter skips b's earlier joined message for "duel", which is still in Received
            // and would otherwise be returned first.
            Assert.Equal("BM", (string)b.WaitFor("gn_joined_room", m => (string)m["roomName"] != "duel")["roomProperties"]["gm"]);
            b.WaitFor("gn_bm_state");

            // Joining again the room one is alone in keeps it open to others.
            a.Received.Clear();
            a.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "duel" });
            // After its earlier creator join, a rejoins and must now be reported as not the
            // creator.
            a.WaitFor("gn_joined_room", m => !(bool)m["isCreator"]);
            c.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "duel" });
            // c, refused before, now gets in beside a, since b has left.
            Assert.Equal(2, ((JArray)c.WaitFor("gn_joined_room")["playerList"]).Count);
        }

        [Fact]
        public void ThePublicTdmRoomsServerBotsSpawnAtTheirTeamsSpawnWithAFirearmFromTheWeaponTable()
        {
            Peer a = Player();
            a.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "tdm_public_sand_yards" });
            a.WaitFor("gn_joined_room");

            // The wait needs at least nine bot spawns, matching the bot_count of 9 that is checked
            // below.
            Net.Until(() => a.Received.Count(m => (string)m["type"] == "gn_instantiate" && (bool?)m["isServerBot"] == true) >= 9, "bots not spawned", a);
            JObject[] bots = a.Received.Where(m => (string)m["type"] == "gn_instantiate" && (bool?)m["isServerBot"] == true).ToArray();
            GameManager gm = GameManager.instance;
            foreach (JObject bot in bots)
            {
                // Every bot uses the red team's first player model, whatever its team.
                Assert.Equal(gm.RedTeamPlayerModels[0].gameModel.name, (string)bot["prefab"]);
                Assert.Equal(WeaponClass.Rifle, gm.AllGameWeapons[(int)bot["botWeaponId"]].WeaponType);
                // Zeroing y leaves only the horizontal distance, which must be under 10 units from
                // the first spawn of the bot's own team.
                var pos = new Vector3((float)bot["pos"][0], 0f, (float)bot["pos"][2]);
                GameObject spawn = ((string)bot["botTeam"] == "red" ? gm.RedTeamSpawns : gm.BlueTeamSpawns)[0];
                Assert.True(Vector3.Distance(pos, spawn.transform.position) < 10f, bot["botTeam"] + " bot at " + pos);
            }
            Assert.Contains(bots, b => (string)b["botTeam"] == "red");
            Assert.Contains(bots, b => (string)b["botTeam"] == "blue");

            // A second player takes a bot's seat, and the bot comes back when he leaves.
            Peer second = Player();
            second.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "tdm_public_sand_yards" });
            // A player taking a seat lowers bot_count from 9 to 8.
            a.WaitFor("gn_room_props_changed", m => (int?)m["props"]?["bot_count"] == 8);
            a.Received.Clear();
            second.Send(new JObject { ["type"] = "gn_leave_room" });
            // Because Received was cleared, only a message sent after the leave can satisfy the
            // wait for 9 again.
            a.WaitFor("gn_room_props_changed", m => (int?)m["props"]?["bot_count"] == 9);
        }

        [Fact]
        public void ABombRoomRunsWarmupFreezeAndTheRoundAndThePlantedBombWinsItForTheTerrorists()
        {
            Peer t = Player();
            // With bots off, t is the only player in the room.
            t.Send(new JObject { ["type"] = "gn_create_room", ["roomName"] = "bm_" + t.User.Id, ["maxPlayers"] = 10,
                ["customProperties"] = new JObject { ["gm"] = "BM", ["map"] = "Sand Yards", ["bots"] = false } });
            t.WaitFor("gn_joined_room");
            t.Send(new JObject { ["type"] = "gn_set_player_props", ["targetPlayerId"] = t.User.Id, ["props"] = new JObject { ["team"] = "red" } });
            // Phase scans every state message received so far, so a phase once seen stays true.
            bool Phase(string phase) => t.Received.Any(m => (string)m["type"] == "gn_bm_state" && (string)m["phase"] == phase);

            // The three waits pass only in the order warmup, freeze, active, each pumping t's
            // transport while it waits.
            Assert.True(EngineLoop.RunUntil(() => { t.Transport.PollUdpPing(); return Phase("warmup"); }, 20f, 0.1f), "no warmup");
            Assert.True(EngineLoop.RunUntil(() => { t.Transport.PollUdpPing(); return Phase("freeze"); }, 20f, 0.1f), "no freeze");
            Assert.True(EngineLoop.RunUntil(() => { t.Transport.PollUdpPing(); return Phase("active"); }, 20f, 0.1f), "no active round");
            // The only terrorist carries the bomb and plants it within his reach.
            Assert.Equal(t.User.Id.ToString(), (string)t.Received.Last(m => (string)m["type"] == "gn_bm_state")["carrier"]);
            t.Send(new JObject { ["type"] = "gn_bomb_plant_request", ["site"] = "A", ["worldPos"] = new JArray(0f, 0f, 4f) });
            // The plant must be confirmed for site A.
            Assert.Equal("A", (string)t.WaitFor("gn_bomb_planted")["site"]);

            Assert.True(EngineLoop.RunUntil(() => { t.Transport.PollUdpPing(); return Phase("round_end"); }, 20f, 0.1f), "bomb did not go off");
            JObject end = t.Received.Last(m => (string)m["type"] == "gn_bm_state" && (string)m["phase"] == "round_end");
            // On failure, the full round_end message is printed.
            Assert.True((int)end["tScore"] == 1, end.ToString(Newtonsoft.Json.Formatting.None));
            // The money message for the round win must report 4050.
            Assert.Equal(800 + 3250, (int)t.WaitFor("gn_bm_money", m => (string)m["reason"] == "round_win")["money"]);
        }

        [Fact]
        public void APlayersIdIsTakenOverOnlyWithASessionOfHis()
        {
            Peer a = Player(), other = Player();
            // Naming the room after the user's id keeps it distinct from rooms made in other
            // tests.
            a.Send(new JObject { ["type"] = "gn_create_room", ["roomName"] = "seat_" + a.User.Id, ["maxPlayers"] = 4 });
            a.WaitFor("gn_joined_room");

            // A client with the player's stored id but without his session keeps its own; the player keeps his seat.
            other.Received.Clear();
            other.Send(new JObject { ["type"] = "register_player", ["userId"] = a.User.Id, ["nickname"] = a.User.Nickname });
            // Registering with a's id but without a token must be refused.
            Assert.Equal("error", (string)other.WaitFor("register_player_response")["status"]);
            other.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "seat_" + a.User.Id });
            JArray players = (JArray)other.WaitFor("gn_joined_room")["playerList"];
            // Ordering by "is other" puts a's id first (ids 5 and 9 sort by false and true to 5,
            // 9), so the room must hold exactly a and other, with other under its own id.
            Assert.Equal(new[] { a.User.Id, other.User.Id }, players.Select(p => (int)p["id"]).OrderBy(id => id == other.User.Id));

            // The player signed in again: his new session's client takes his id over.
            Peer again = Peer.Game(_fixture, a.User, MultiplayerSettings.LoadFromResources().TestServerUdpPort);
            Assert.Equal("success", (string)again.WaitFor("register_player_response")["status"]);
            // a's old client is taken out of the room once his new session claims the id.
            a.WaitFor("gn_left_room");
        }

        [Fact]
        public void DevStatusAndDevActionsAreAuthorisedByTheDevAuthService()
        {
            Peer admin = Player(adminLevel: 2), plain = Player();
            admin.Send(new JObject { ["type"] = "check_dev" });
            plain.Send(new JObject { ["type"] = "check_dev" });
            Assert.Equal(2, (int)admin.WaitFor("dev_status")["adminLevel"]);
            // check_dev reports the level stored for each user: 2 for the admin, 0 for the plain
            // player.
            Assert.Equal(0, (int)plain.WaitFor("dev_status")["adminLevel"]);

            foreach (Peer p in new[] { admin, plain })
                p.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = "bm_public_sand_yards_2" });
            plain.WaitFor("gn_joined_room");
            admin.WaitFor("gn_joined_room");
            // The same action object is sent by both players.
            var action = new JObject { ["type"] = "dev_mod_action", ["action"] = "bm_set_phase", ["phase"] = "active" };
            plain.Send(action);
            // The plain player is refused with "forbidden".
            Assert.Equal("forbidden", (string)plain.WaitFor("dev_mod_response")["error"]);
            admin.Send(action);
            Assert.True((bool)admin.WaitFor("dev_mod_response")["ok"]);
            // The admin's action must set the room's phase to active, as the plain player in the
            // same room sees.
            plain.WaitFor("gn_bm_state", m => (string)m["phase"] == "active");
        }
    }
}
