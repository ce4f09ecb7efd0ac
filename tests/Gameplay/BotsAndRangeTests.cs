using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.Tests.Multiplayer;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    [Collection("Game")]
    public class BotsAndRangeTests : MatchTestBase
    {
        public BotsAndRangeTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
        }

        [Fact]
        public void ClientBots_TheMastersBotReachesOthersWithItsTeamAndAnotherClientsBotArrivesWithItsOwn()
        {
            // The room's master spawns its bot from the scenes' player model; another client's bot body arrives as a bot of its team.
            Match.Join(_fixture, "TDM", bots: 1);
            ClientBotController mine = Match.Bot().GetComponent<ClientBotController>();
            Peer other = Peer.Game(_fixture, Net.NewUser(_fixture));
            other.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            other.WaitFor("gn_joined_room");
            other.WaitFor("gn_instantiate", m => (bool?)m["isClientBot"] == true && (int)m["ownerId"] == mine.BotPlayerId
                && (string)m["botTeam"] == mine.BotTeam.ToString());

            other.Send(new JObject
            {
                ["type"] = "gn_instantiate", ["prefab"] = GameManager.instance.RedTeamPlayerModels[0].gameModel.name, ["viewId"] = 9003, ["ownerId"] = -103,
                ["isClientBot"] = true, ["botNickname"] = "Bot Two", ["botUserId"] = "__cli_bot_2", ["botTeam"] = "red",
                ["pos"] = new JArray(0, 0, 0), ["rot"] = new JArray(0, 0, 0, 1),
            });
            Net.Until(() => NetworkView.Find(9003) != null, "remote bot not spawned", other);
            Assert.Equal(MultiplayerTeams.Team.red, NetworkView.Find(9003).GetComponent<ClientBotController>().BotTeam);
            Assert.Equal(MultiplayerTeams.Team.red, NetworkView.Find(9003).GetComponent<PlayerStats>().PlayerTeam);
        }

        [Fact]
        public void BombBotDecisions_FightNearEnemiesCarryThePlantToTheSiteAndDefuseThePlantedBomb()
        {
            // A bomb room on the game server with client bots (the dedicated room server runs its own bots).
            GameManager gm = Match.Join(_fixture, "BM", bots: 3);
            Transform me = Match.ChooseTeam(red: false).transform;
            ClientBotController[] bots = null;
            Assert.True(EngineLoop.RunUntil(() => (bots = UnityEngine.Object.FindObjectsByType<ClientBotController>(FindObjectsSortMode.None)).Length == 3
                && bots.Count(b => b.BotTeam == MultiplayerTeams.Team.blue) == 1, 20f), "bots not spawned");
            // Two terrorists and, beside the player, one counter-terrorist.
            ClientBotController ct = bots.Single(b => b.BotTeam == MultiplayerTeams.Team.blue);
            // Their own updates switched off, they stay in the roster that the brain reads.
            foreach (ClientBotController b in bots)
            {
                b.enabled = false;
                BotNavSync.RegisterActiveBotController(b);
            }
            // The round as the game server reports it.
            Peer server = Peer.Game(_fixture, Net.NewUser(_fixture));
            server.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            server.WaitFor("gn_joined_room");
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            server.Send(new JObject { ["type"] = "gn_bm_state", ["phase"] = "active", ["round"] = 1, ["phaseEndsAt"] = now + 100000,
                ["msLeft"] = 100000, ["playersInRoom"] = 4, ["matchReady"] = true, ["roundStart"] = true });
            Assert.True(EngineLoop.RunUntil(() => BombManager.Instance.ServerPhase == "active", 20f));
            ClientBotController t = bots.Single(b => b.BotTeam == MultiplayerTeams.Team.red && b.Movement.hasBomb);
            foreach (ClientBotController other in bots.Where(b => b != t && b != ct))
                other.transform.position = new Vector3(-150f, 0f, 150f);
            Assert.True(EngineLoop.RunUntil(() => bots.All(b => !b.GetComponent<PlayerStats>().IsSpawnProtected), 20f));
            ClientBotController.BotMoveIntent Tick(ClientBotController bot, Vector3 at)
            {
                bot.transform.position = at;
                EngineLoop.RunFrames(1);
                Assert.True(BombBotBrain.TryTick(bot, out var intent));
                return intent;
            }
            BombZone[] sites = UnityEngine.Object.FindObjectsByType<BombZone>(FindObjectsSortMode.None);
            Vector3 far = new Vector3(150f, 0f, -150f);

            // Before the plant a counter-terrorist fights an enemy within 14 m, not one farther off.
            me.position = far;
            t.transform.position = new Vector3(0f, 0f, 20f);
            var fight = Tick(ct, new Vector3(0f, 0f, 30f));
            Assert.Same(t.transform, fight.engageTarget);
            Assert.True(fight.wantFire);
            Assert.Null(Tick(ct, new Vector3(0f, 0f, 50f)).engageTarget);
            // The carrier, no enemy in sight, heads for the site.
            ct.transform.position = -far;
            var carry = Tick(t, new Vector3(0f, 0f, -40f));
            Assert.False(carry.haltMovement);
            BombZone site = sites.OrderBy(z => Vector3.Distance(carry.moveGoal, z.Center)).First();
            Assert.True(Vector3.Distance(carry.moveGoal, site.Center) < 8f, "carry " + carry.moveGoal);
            Vector3 onSite = new Vector3(site.Center.x, 0f, site.Center.z);
            // On the site it holds still, and once it has held long enough it asks the server to plant.
            for (int i = 0; i < 110 && !server.Received.Any(m => (string)m["type"] == "gn_bomb_plant_request"); i++)
                Assert.True(Tick(t, onSite).haltMovement);
            Assert.Equal(site.zoneType.ToString(), (string)server.WaitFor("gn_bomb_plant_request")["site"]);

            // The server plants it: the counter-terrorist goes to the bomb and, next to it, starts the defuse.
            server.Send(new JObject { ["type"] = "gn_bomb_planted", ["worldPos"] = new JObject { ["x"] = onSite.x, ["y"] = onSite.y, ["z"] = onSite.z },
                ["site"] = site.zoneType.ToString(), ["explodeAt"] = now + 40000, ["detonationSec"] = 40 });
            Assert.True(EngineLoop.RunUntil(() => gm.IsBombPlanted, 20f));
            var toBomb = Tick(ct, new Vector3(0f, 0f, 60f));
            Assert.True(Vector3.Distance(toBomb.moveGoal, onSite) < 6f, "to bomb " + toBomb.moveGoal);
            // (The squad's defuser pick is kept for 0.12 s.)
            ct.transform.position = onSite + Vector3.forward * 1.5f;
            EngineLoop.RunFrames(5);
            Assert.True(Tick(ct, ct.transform.position).haltMovement);
            Assert.NotNull(server.WaitFor("gn_bomb_defuse_start"));
        }

        [Fact]
        public void TrainingRange_AnotherPlayerPlacesTheTargetWhereTheMasterDoes()
        {
            Match.Join(_fixture, "TDM");
            TrainingMode range = UnityEngine.Object.FindAnyObjectByType<TrainingMode>();
            Peer other = Peer.Game(_fixture, Net.NewUser(_fixture));
            other.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            other.WaitFor("gn_joined_room");

            // The master starts training; after the countdown the other player is told where the static target stands.
            range.ToggleTraining();
            JObject spawn = other.WaitFor("gn_rpc", m => (string)m["method"] == "RPC_SpawnStaticTarget");
            Vector3 at = (Vector3)MultiplayerStream.DeserializeValue(((JArray)spawn["params"]).Single());
            Transform dummy = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Single(t => t.name.StartsWith("DummyCharacter_Training") && t.gameObject.activeInHierarchy);
            Assert.Equal(new Vector3(at.x, 1f, at.z), dummy.position);
        }

        [Fact]
        public void TrainingRange_MovingTargetsPositionsReachALaterPlayerWithoutPilingUpInTheRoomsBuffer()
        {
            Match.Join(_fixture, "TDM");
            TrainingMode range = UnityEngine.Object.FindAnyObjectByType<TrainingMode>();
            range.MovingTargetButton.GetComponent<TrainingButton>().OnHit();
            range.ToggleTraining();
            // The master's moving targets walk and their positions are sent for a while.
            Assert.True(EngineLoop.RunUntil(() => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Count(t => t.name.StartsWith("DummyCharacter_Training") && t.gameObject.activeInHierarchy) == range.MaxMovingTargets, 20f));
            EngineLoop.RunFrames(30);

            // A player who joins now gets the spawns from the room's buffer, not every position sent so far, and then the live positions.
            Peer other = Peer.Game(_fixture, Net.NewUser(_fixture));
            other.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            JArray buffered = (JArray)other.WaitFor("gn_buffered_rpcs")["rpcs"];
            Assert.Contains(buffered, r => (string)r["method"] == "RPC_SpawnMovingTarget");
            Assert.DoesNotContain(buffered, r => (string)r["method"] == "RPC_UpdateMannequinPosition");
            other.WaitFor("gn_rpc", m => (string)m["method"] == "RPC_UpdateMannequinPosition");
        }
    }
}
