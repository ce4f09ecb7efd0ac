using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.Tests.Multiplayer;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;
using Scenes = TallaFen.Host.Scenes;

namespace TallaFen.Tests.Gameplay
{
    [Collection("Game")]
    public class ModesTests : MatchTestBase
    {
        public ModesTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
        }

        [Fact]
        public void GunGame_AKillGivesTheNextWeaponAndAKillWithTheLastWins()
        {
            GameManager gm = Match.Join(_fixture, "DM");
            GG gg = gm.transform.Find("GameTypeHolder").GetComponent<GG>();
            Assert.True(gg.enabled);
            PlayerStats me = Match.Spawn();
            PlayerWeaponManager wm = me.GetComponent<PlayerWeaponManager>();
            int InHand() => wm.CurrentWeapon == null ? -1 : wm.CurrentWeapon.GetComponent<PlayerWeapon>().WeaponID;
            Assert.True(EngineLoop.RunUntil(() => InHand() == gg.GungameWeaponOrder[0], 2f), "first weapon " + InHand());
            // Another player stands in front; his client reports each of his deaths to his killer.
            Peer other = Peer.Game(_fixture, Net.NewUser(_fixture));
            Transform eye = me.transform;
            PlayerStats victim = other.JoinWithBody(MultiplayerNetwork.room.Name, MultiplayerTeams.Team.blue, eye.position + eye.forward * 6f).GetComponent<PlayerStats>();
            void Reported() => other.Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = victim.PlayerPhotonView.viewID, ["method"] = "OnPlayerKilled",
                ["target"] = "Player", ["targetPlayerId"] = MultiplayerNetwork.player.ID, ["senderId"] = other.User.Id, ["params"] = new JArray() });
            EngineLoop.RunFrames(100);

            Match.HoldMouseFire(1f);
            Assert.False(victim.isAlive);
            Reported();
            Assert.True(EngineLoop.RunUntil(() => InHand() == gg.GungameWeaponOrder[1], 2f), "second weapon " + InHand());
            Assert.False(wm.HasWeapon(gg.GungameWeaponOrder[0]));

            for (int kill = 2; kill < gg.GungameWeaponOrder.Length; kill++)
            {
                Reported();
                Assert.True(EngineLoop.RunUntil(() => InHand() == gg.GungameWeaponOrder[kill], 2f), "weapon " + kill + ": " + InHand());
            }
            Reported();
            Assert.True(EngineLoop.RunUntil(() => gm.EndGameReason == MultiplayerNetwork.playerName + " won!", 2f), gm.EndGameReason);
        }

        [Fact]
        public void TdmBot_WalksUpToTheEnemyItSeesAndShootsIt()
        {
            Match.Join(_fixture, "TDM", bots: 1);
            PlayerStats me = Match.ChooseTeam(red: Match.Bot().PlayerTeam != MultiplayerTeams.Team.red);
            PlayerStats bot = Match.Bot();
            Transform b = bot.transform;
            me.transform.position = b.position + b.forward * 100f;

            Assert.True(EngineLoop.RunUntil(() => me.PlayerHealth < 100, 20f), "health " + me.PlayerHealth);
            Assert.InRange(Vector3.Distance(b.position, me.transform.position), 40f, 78.5f);
        }

        [Fact]
        public void TdmBotDecisions_FightSeenEnemiesInRangeElseWalkToTheirGoal()
        {
            Match.Join(_fixture, "TDM", bots: 1);
            PlayerStats me = Match.ChooseTeam(red: Match.Bot().PlayerTeam != MultiplayerTeams.Team.red);
            ClientBotController bot = Match.Bot().GetComponent<ClientBotController>();
            bot.enabled = false;
            Assert.True(EngineLoop.RunUntil(() => !me.IsSpawnProtected, 6f));
            Transform b = bot.transform, enemy = me.transform;
            Vector3 side = b.position + b.right * 12f, behind = b.position - b.forward * 12f;
            var ally = new GameObject("Ally").transform;
            ally.position = side;
            float now = Time.time;
            ClientBotController.BotMoveIntent Tick(float enemyAt, TdmBotBrain.TdmContext ctx)
            {
                enemy.position = b.position + b.forward * enemyAt;
                EngineLoop.RunFrames(1);
                ctx.bot = bot;
                Assert.True(TdmBotBrain.TryTick(ref ctx, out var intent));
                return intent;
            }

            // Seen within 78: fight it.
            var fight = Tick(30f, new TdmBotBrain.TdmContext { chaseTarget = enemy });
            Assert.Same(enemy, fight.engageTarget);
            Assert.True(fight.wantFire);
            // While retreating to reload: no fire, it only walks up to it.
            var reload = Tick(30f, new TdmBotBrain.TdmContext { chaseTarget = enemy, reloadRetreatUntil = now + 5f });
            Assert.False(reload.wantFire);
            Assert.True(Vector3.Distance(reload.moveGoal, enemy.position) < 5f);
            // Seen beyond 78 with an ally to follow beyond 137.7: it goes with the ally.
            var far = Tick(150f, new TdmBotBrain.TdmContext { chaseTarget = enemy, allyFollow = ally });
            Assert.Null(far.engageTarget);
            Assert.True(Vector3.Distance(far.moveGoal, side) < 15f, "far " + far.moveGoal);
            // In the spawn warmup it keeps to its patrol point.
            var warmup = Tick(100f, new TdmBotBrain.TdmContext { chaseTarget = enemy, patrolPoint = behind, spawnWarmupUntil = now + 5f });
            Assert.True(Vector3.Distance(warmup.moveGoal, behind) < 5f);
            // No target but still aggro: to where the enemy was last seen.
            var aggro = Tick(100f, new TdmBotBrain.TdmContext { lastSeenEnemyPos = side, aggroUntil = now + 5f });
            Assert.True(Vector3.Distance(aggro.moveGoal, side) < 5f);
        }

        [Fact]
        public void Stalker_ServerStagesALaserKillsTheFinishIsReportedAndTheTilesKill()
        {
            GameManager gm = Match.Join(_fixture, "SG");
            Assert.Equal(Scenes.StalkerCourse, SceneManager.GetActiveScene().name);
            StalkerManager sg = gm.transform.Find("GameTypeHolder").GetComponent<StalkerManager>();
            // The mode spawns the player by itself.
            Assert.True(EngineLoop.RunUntil(() => Match.LocalPlayer != null, 3f));
            PlayerStats me = Match.LocalPlayer.GetComponent<PlayerStats>();
            // The game server's stage messages reach the room (the stand-in relays what a peer sends).
            Peer server = Peer.Game(_fixture, Net.NewUser(_fixture));
            server.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            server.WaitFor("gn_joined_room");
            server.Send(new JObject { ["type"] = "gn_sg_state", ["phase"] = "stage2", ["msLeft"] = 90000, ["doorStage"] = 1,
                ["playersInRoom"] = 2, ["matchReady"] = true, ["roundStart"] = true });
            Assert.True(EngineLoop.RunUntil(() => sg.IsStage2Active(), 3f), sg.ServerPhase);
            Assert.InRange(sg.GetPhaseSecondsLeft(), 80f, 90f);

            // The player walks into the course's laser grid.
            Collider laser = Object.FindAnyObjectByType<StalkerHazardTrigger>().GetComponent<Collider>();
            Assert.True(Walk(me, laser.bounds.center, () => !me.isAlive), "laser did not kill at " + me.transform.position);
            float diedAt = Time.time;
            Assert.Equal("laser", (string)server.WaitFor("gn_sg_hazard_death")["hazardType"]);
            // Stage 2 spawns the player again 10 s after the death.
            Assert.True(EngineLoop.RunUntil(() => Match.LocalPlayer != null && Match.LocalPlayer != me.gameObject, 12f), "no stage-2 respawn");
            Assert.True(Time.time - diedAt >= StalkerManager.Stage2RespawnSec);
            me = Match.LocalPlayer.GetComponent<PlayerStats>();
            Assert.True(me.isAlive);

            // Past the grid on the free lane to the finish, whose trigger the engine tells of the player's entering.
            StalkerFinishTrigger finish = Object.FindAnyObjectByType<StalkerFinishTrigger>();
            Bounds line = finish.GetComponent<Collider>().bounds;
            Assert.True(Walk(me, new Vector3(line.max.x - 6f, 0f, line.center.z), () => line.Contains(me.transform.position + Vector3.up)),
                "finish not reached at " + me.transform.position);
            finish.NotifyColliderEnter(me.GetComponent<CharacterController>(), null);
            Assert.Equal(2, (int)server.WaitFor("gn_sg_finish")["finishStage"]);

            // Stage 3: its prep takes the player onto the field, whose two tiles are counted for the server; each colour
            // round paints them and, once its check opens, kills the player standing on a tile of another colour.
            Renderer[] tiles = Object.FindAnyObjectByType<StalkerTilePlatform>().GetComponentsInChildren<Renderer>();
            SgState(server, "stage3_prep");
            SgState(server, "stage3");
            Assert.Equal(2, (int)server.WaitFor("gn_sg_tile_count")["count"]);
            Assert.True(tiles[0].GetComponent<Collider>().bounds.Contains(me.transform.position + Vector3.down * 0.05f), "not on the first tile: " + me.transform.position);
            JObject Round(int safe) => new JObject { ["type"] = "gn_sg_tile_round", ["colorIndex"] = safe,
                ["tileColors"] = new JArray(2, 5), ["displaySec"] = 0.6, ["activeSec"] = 0.5, ["roundCycleSec"] = 2 };
            server.Send(Round(2));
            Assert.True(EngineLoop.RunUntil(() => tiles[1].sharedMaterial.color == StalkerTilePalette.GetColor(5), 2f));
            Assert.Equal(StalkerTilePalette.GetColor(2), tiles[0].sharedMaterial.color);
            EngineLoop.RunFrames(40);
            Assert.True(me.isAlive);
            server.Send(Round(5));
            Net.Until(() => !me.isAlive, "wrong colour did not kill", server);
            Assert.Equal("stage3", (string)server.WaitFor("gn_sg_hazard_death", m => (string)m["hazardType"] == "tile")["phase"]);
            // The next colour round brings the dead back.
            server.Send(Round(2));
            Assert.True(EngineLoop.RunUntil(() => Match.LocalPlayer != null && Match.LocalPlayer != me.gameObject, 3f), "no stage-3 respawn");
            me = Match.LocalPlayer.GetComponent<PlayerStats>();

            // Stage 4: its prep takes the player to the track; a phantom tile of the first row gives way under him,
            // turns red and is reported.
            Renderer phantom = Object.FindAnyObjectByType<StalkerStage4TilePlatform>().GetComponentsInChildren<Renderer>()[3];
            SgState(server, "stage4_prep");
            SgState(server, "stage4");
            server.Send(new JObject { ["type"] = "gn_sg_tile_round", ["tileMode"] = "phantom", ["tilePhase"] = "stage4", ["phantomTiles"] = new JArray(3) });
            Assert.True(EngineLoop.RunUntil(() => phantom.GetComponent<Collider>().isTrigger, 2f), "phantom stays solid");
            Assert.Equal(StalkerTileRoundState.Stage4TileWhite, phantom.sharedMaterial.color);
            Assert.True(Walk(me, phantom.transform.position, () => !me.isAlive), "phantom did not kill at " + me.transform.position);
            Assert.Equal(3, (int)server.WaitFor("gn_sg_phantom_step")["tileIndex"]);
            Assert.Equal("stage4", (string)server.WaitFor("gn_sg_hazard_death", m => (string)m["hazardType"] == "phantom")["phase"]);
            Assert.Equal(StalkerTileRoundState.Stage4PhantomRed, phantom.sharedMaterial.color);
        }

        /// <summary>The player turns toward the point and holds W until the condition holds.</summary>
        private static bool Walk(PlayerStats me, Vector3 point, System.Func<bool> until)
        {
            me.transform.rotation = Quaternion.LookRotation(Vector3.Scale(point - me.transform.position, new Vector3(1f, 0f, 1f)));
            Keyboard.current = new Keyboard();
            try
            {
                return EngineLoop.RunUntil(() => { Keyboard.current.Press(Key.W); return until(); }, 8f);
            }
            finally
            {
                Keyboard.current = null;
            }
        }

        private static void SgState(Peer server, string phase)
        {
            server.Send(new JObject { ["type"] = "gn_sg_state", ["phase"] = phase, ["msLeft"] = 90000, ["doorStage"] = 1, ["playersInRoom"] = 2, ["matchReady"] = true });
            var sg = StalkerManager.Resolve();
            // A stage's change of scene waits for its fade (as the server's prep lasts a moment).
            Assert.True(EngineLoop.RunUntil(() => sg.ServerPhase == phase && !StalkerStageTransitionFade.IsTransitionActive, 4f), sg.ServerPhase);
        }

        [Fact]
        public void MadSanta_TheServersSantaGetsTheRoleAndItsDeathIsReported()
        {
            Match.Join(_fixture, "new2027");
            Peer server = Peer.Game(_fixture, Net.NewUser(_fixture));
            server.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            server.WaitFor("gn_joined_room");

            server.Send(new JObject { ["type"] = "gn_new2027_state", ["phase"] = "playing", ["santaUserId"] = SessionManager.ResolveUserId(), ["playerCount"] = 2 });

            // The role state spawns the player: the Santa on the blue team, at Santa's health.
            Assert.True(EngineLoop.RunUntil(() => Match.LocalPlayer != null, 3f));
            PlayerStats me = Match.LocalPlayer.GetComponent<PlayerStats>();
            Assert.True(New2027MadSantaMode.IsLocalSanta && me.IsNew2027Santa);
            Assert.Equal(MultiplayerTeams.Team.blue, me.PlayerTeam);
            Assert.Equal(PlayerStats.New2027SantaHealth, me.PlayerHealth);

            // A hunter's flash in the playing phase freezes the Santa for 2 s.
            var move = me.GetComponent<PlayerMovementController>();
            server.Send(new JObject { ["type"] = "gn_grenade_detonate", ["kind"] = (int)GrenadeKind.Flash, ["throwerPhotonId"] = 987654, ["freezeSanta"] = true });
            Assert.True(EngineLoop.RunUntil(() => move.New2027SantaFrozen, 2f), "no freeze");
            float frozenAt = Time.unscaledTime;
            Assert.True(TallaFen.TS.Controls.PlayerInputManager.instance.FreezePlayerControls);
            Assert.True(EngineLoop.RunUntil(() => !move.New2027SantaFrozen, 4f), "not released");
            Assert.InRange(Time.unscaledTime - frozenAt, 1.8f, 2.2f);
            Assert.False(TallaFen.TS.Controls.PlayerInputManager.instance.FreezePlayerControls);

            me.DevModForceKill(0, 0, "Knife", 0);
            Assert.NotNull(server.WaitFor("gn_new2027_santa_death"));
        }
    }
}
