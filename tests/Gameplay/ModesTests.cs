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
            Assert.True(EngineLoop.RunUntil(() => InHand() == gg.GungameWeaponOrder[0], 20f), "first weapon " + InHand());
            // Another player stands in front; his client reports each of his deaths to his killer.
            Peer other = Peer.Game(_fixture, Net.NewUser(_fixture));
            Transform eye = me.transform;
            PlayerStats victim = other.JoinWithBody(MultiplayerNetwork.room.Name, MultiplayerTeams.Team.blue, eye.position + eye.forward * 6f).GetComponent<PlayerStats>();
            void Reported() => other.Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = victim.PlayerPhotonView.viewID, ["method"] = "OnPlayerKilled",
                ["target"] = "Player", ["targetPlayerId"] = MultiplayerNetwork.player.ID, ["senderId"] = other.User.Id, ["params"] = new JArray() });
            EngineLoop.RunFrames(100);

            Match.HoldFire(1f);
            Assert.False(victim.isAlive);
            Reported();
            Assert.True(EngineLoop.RunUntil(() => InHand() == gg.GungameWeaponOrder[1], 20f), "second weapon " + InHand());
            Assert.False(wm.HasWeapon(gg.GungameWeaponOrder[0]));

            for (int kill = 2; kill < gg.GungameWeaponOrder.Length; kill++)
            {
                Reported();
                Assert.True(EngineLoop.RunUntil(() => InHand() == gg.GungameWeaponOrder[kill], 20f), "weapon " + kill + ": " + InHand());
            }
            Reported();
            Assert.True(EngineLoop.RunUntil(() => gm.EndGameReason == MultiplayerNetwork.playerName + " won!", 20f), gm.EndGameReason);
        }

        [Fact]
        public void TdmBot_WalksUpToTheEnemyItSeesAndShootsIt()
        {
            Match.Join(_fixture, "TDM", bots: 1);
            PlayerStats me = Match.ChooseTeam(red: Match.Bot().PlayerTeam != MultiplayerTeams.Team.red);
            PlayerStats bot = Match.Bot();
            Transform b = bot.transform;
            me.transform.position = b.position + b.forward * 100f;
            PlayerWeapon gun = bot.GetComponent<PlayerWeaponManager>().CurrentWeapon.GetComponent<PlayerWeapon>();
            int loaded = gun.Ammoleft;

            // It opens fire once the enemy is within its range (78 m), and its shots, which stray with the range, hit him in time.
            Assert.True(EngineLoop.RunUntil(() => gun.Ammoleft < loaded, 20f), "no shot");
            Assert.InRange(Vector3.Distance(b.position, me.transform.position), 70f, 78.5f);
            Assert.True(EngineLoop.RunUntil(() => me.PlayerHealth < 100, 20f), "health " + me.PlayerHealth);
        }

        [Fact]
        public void TdmBotDecisions_FightSeenEnemiesInRangeElseWalkToTheirGoal()
        {
            Match.Join(_fixture, "TDM", bots: 1);
            PlayerStats me = Match.ChooseTeam(red: Match.Bot().PlayerTeam != MultiplayerTeams.Team.red);
            ClientBotController bot = Match.Bot().GetComponent<ClientBotController>();
            bot.enabled = false;
            Assert.True(EngineLoop.RunUntil(() => !me.IsSpawnProtected, 20f));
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
        public void Stalker_TheServerRunsTheWarmupTheStagesWithTheirTilesAndTheEnd()
        {
            GameManager gm = Match.Join(_fixture, "SG");
            Assert.Equal(Scenes.StalkerCourse, SceneManager.GetActiveScene().name);
            StalkerManager sg = gm.transform.Find("GameTypeHolder").GetComponent<StalkerManager>();
            // Alone, the player waits in the lobby, spawned by the mode.
            Assert.True(EngineLoop.RunUntil(() => sg.ServerPhase == "waiting" && Match.LocalPlayer != null, 20f), sg.ServerPhase);
            PlayerStats me = Match.LocalPlayer.GetComponent<PlayerStats>();
            Peer other = Peer.Game(_fixture, Net.NewUser(_fixture));
            other.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            Assert.True(Until(() => sg.ServerPhase == "warmup" && sg.ServerMatchReady, 20f, other), sg.ServerPhase);
            // Stage 2's start spawns the players again at the start line.
            Assert.True(Until(() => sg.ServerPhase == "stage2" && Match.LocalPlayer != null && Match.LocalPlayer != me.gameObject, 10f, other), sg.ServerPhase);
            EngineLoop.RunFrames(5);
            me = Match.LocalPlayer.GetComponent<PlayerStats>();

            // Stage 2: the laser grid kills, the player is back 10 s later and runs past the grid to the finish: first.
            Collider laser = Object.FindAnyObjectByType<StalkerHazardTrigger>().GetComponent<Collider>();
            Assert.True(Walk(me, laser.bounds.center, () => !me.isAlive), "laser did not kill at " + me.transform.position);
            Assert.True(Until(() => Match.LocalPlayer != null && Match.LocalPlayer != me.gameObject, 20f, other), "no stage-2 respawn");
            me = Match.LocalPlayer.GetComponent<PlayerStats>();
            StalkerFinishTrigger finish = Object.FindAnyObjectByType<StalkerFinishTrigger>();
            Bounds line = finish.GetComponent<Collider>().bounds;
            Assert.True(Walk(me, new Vector3(line.max.x - 6f, 0f, line.center.z), () => line.Contains(me.transform.position + Vector3.up)),
                "finish not reached at " + me.transform.position);
            JObject first = other.WaitFor("gn_sg_finish");
            Assert.Equal((SessionManager.ResolveUserId().ToString(), 1), ((string)first["userId"], (int)first["place"]));
            // The other player's finish is the last one: stage 3 starts without waiting for the stage's time.
            other.Send(new JObject { ["type"] = "gn_sg_finish", ["phase"] = "stage2", ["finishStage"] = 2 });
            Assert.Equal(2, (int)other.WaitFor("gn_sg_finish", m => (int)m["place"] == 2)["place"]);

            // Stage 3: the field's two tiles take the server's colours; standing on the other colour than the safe one
            // kills once the round's check opens, and the next round brings the player back.
            Renderer[] tiles = Object.FindAnyObjectByType<StalkerTilePlatform>().GetComponentsInChildren<Renderer>();
            JObject round = null;
            // The client reports its tile count at the stage's prep; a round dealt before the report came counts the server's default of 20.
            Assert.True(Until(() => (round = other.Received.LastOrDefault(m => (string)m["type"] == "gn_sg_tile_round")) != null
                && round["tileColors"].Count() == 2, 20f, other), sg.ServerPhase);
            int[] colours = round["tileColors"].ToObject<int[]>();
            Assert.Equal(2, colours.Length);
            Assert.True(EngineLoop.RunUntil(() => tiles[0].sharedMaterial.color == StalkerTilePalette.GetColor(colours[0])
                && tiles[1].sharedMaterial.color == StalkerTilePalette.GetColor(colours[1]), 20f), "tiles not painted");
            me = Match.LocalPlayer.GetComponent<PlayerStats>();
            Renderer wrong = tiles[System.Array.FindIndex(colours, c => c != (int)round["colorIndex"])];
            Bounds onWrong = wrong.GetComponent<Collider>().bounds;
            onWrong.Expand(new Vector3(-0.5f, 4f, -0.5f));
            Assert.True(Walk(me, wrong.transform.position, () => onWrong.Contains(me.transform.position)), "not on the wrong tile: " + me.transform.position);
            Assert.True(Until(() => !me.isAlive, 12f, other), "wrong colour did not kill at " + me.transform.position);
            Assert.True(Until(() => Match.LocalPlayer != null && Match.LocalPlayer != me.gameObject, 13f, other), "no stage-3 respawn");

            // Stage 4: the player stands before the track; a phantom tile of its first row gives way under him, and the
            // server shows it triggered to everyone. The stage's end is the match's.
            Assert.True(Until(() => sg.IsStage4Active() && StalkerTileRoundState.PhantomTileIndices.Count > 0, 125f, other), sg.ServerPhase);
            me = Match.LocalPlayer.GetComponent<PlayerStats>();
            int phantom = StalkerTileRoundState.PhantomTileIndices.First(i => i < StalkerStage4TilePlatform.TilesPerRow);
            Transform tile = Object.FindAnyObjectByType<StalkerStage4TilePlatform>().GetComponentsInChildren<Renderer>()[phantom].transform;
            Assert.True(Walk(me, new Vector3(tile.position.x, 0f, me.transform.position.z), () => Mathf.Abs(me.transform.position.x - tile.position.x) < 0.3f));
            Assert.True(Walk(me, tile.position, () => !me.isAlive), "phantom did not kill at " + me.transform.position);
            Assert.True(Until(() => other.Received.Any(m => (string)m["type"] == "gn_sg_tile_round" && m["triggeredTiles"]?.Values<int>().Contains(phantom) == true), 20f, other));
            Assert.True(Until(() => gm.MatchEnded, 12f, other), "match not ended");
        }

        /// <summary>The player turns toward the point and holds W until the condition holds.</summary>
        private static bool Walk(PlayerStats me, Vector3 point, System.Func<bool> until)
        {
            me.transform.rotation = Quaternion.LookRotation(Vector3.Scale(point - me.transform.position, new Vector3(1f, 0f, 1f)));
            Keyboard.current = new Keyboard();
            try
            {
                return EngineLoop.RunUntil(() => { Keyboard.current.Press(Key.W); return until(); }, 20f);
            }
            finally
            {
                Keyboard.current = null;
            }
        }

        /// <summary>
        /// Runs frames until the condition holds or the wall-clock seconds pass; the other client reads its messages and
        /// pings the server as the game's client does, so that the server does not drop it as silent.
        /// </summary>
        private static bool Until(System.Func<bool> condition, float seconds, Peer other) =>
            EngineLoop.RunUntil(() => { other.Transport.SendPing(); other.Transport.PollUdpPing(); return condition(); }, seconds);

        [Fact]
        public void MadSanta_TheServersSantaDiesTheCubeMakesTheNextAndTheRoundEnds()
        {
            var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
            Application.LogCallback log = (text, stack, type) => { if (type == LogType.Error) errors.Enqueue(text); };
            Application.logMessageReceived += log;
            GameManager gm = Match.Join(_fixture, "new2027");
            // Alone, the player waits, spawned as a hunter; with another player the warmup runs, then the player
            // longest in the room is Santa.
            Assert.True(EngineLoop.RunUntil(() => New2027MadSantaMode.Phase == "waiting" && Match.LocalPlayer != null, 20f), New2027MadSantaMode.Phase);
            Peer other = Peer.Game(_fixture, Net.NewUser(_fixture));
            other.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            Assert.True(Until(() => New2027MadSantaMode.IsWarmup, 20f, other), New2027MadSantaMode.Phase);
            Assert.True(Until(() => New2027MadSantaMode.IsLocalSanta && Match.LocalPlayer?.GetComponent<PlayerStats>().IsNew2027Santa == true, 8f, other), "not Santa");
            PlayerStats me = Match.LocalPlayer.GetComponent<PlayerStats>();
            Assert.Equal(MultiplayerTeams.Team.blue, me.PlayerTeam);
            Assert.Equal(PlayerStats.New2027SantaHealth, me.PlayerHealth);
            // Santa holds his weapon 0 with the Mad Santa stats, the rifle beside it.
            PlayerWeapon held = me.GetComponent<PlayerWeaponManager>().CurrentWeapon.GetComponent<PlayerWeapon>();
            Assert.Equal(Match.Knife, held.WeaponID);
            Assert.True(Start.Client.Field<bool>(held, "_madSantaStats"));
            Assert.True(me.GetComponent<PlayerWeaponManager>().HasWeapon(Scenes.MadSantaRifle));

            // A hunter's flash in the playing phase freezes the Santa for 2 s.
            var move = me.GetComponent<PlayerMovementController>();
            other.Send(new JObject { ["type"] = "gn_grenade_detonate", ["kind"] = (int)GrenadeKind.Flash, ["throwerPhotonId"] = 987654, ["freezeSanta"] = true });
            Assert.True(EngineLoop.RunUntil(() => move.New2027SantaFrozen, 20f), "no freeze");
            // The freeze runs on the real-time clock (WaitForSecondsRealtime), which frames of a loaded machine do not keep up with.
            float frozenAt = Time.realtimeSinceStartup;
            Assert.True(TallaFen.TS.Controls.PlayerInputManager.instance.FreezePlayerControls);
            Assert.True(EngineLoop.RunUntil(() => !move.New2027SantaFrozen, 4f), "not released");
            Assert.InRange(Time.realtimeSinceStartup - frozenAt, 1.8f, 2.2f);
            Assert.False(TallaFen.TS.Controls.PlayerInputManager.instance.FreezePlayerControls);

            // Santa's death drops the cube where he fell; the other player picks it up and is Santa there.
            Vector3 at = me.transform.position;
            me.DevModForceKill(0, 0, "Knife", 0);
            JObject drop = other.WaitFor("gn_new2027_state", m => (string)m["phase"] == "pickup")["dropPosition"] as JObject;
            Assert.Equal(at.x, (float)drop["x"], 2);
            other.Send(new JObject { ["type"] = "gn_new2027_cube_pickup", ["px"] = drop["x"], ["py"] = drop["y"], ["pz"] = drop["z"] });
            Assert.True(Until(() => New2027MadSantaMode.IsPlaying && !New2027MadSantaMode.IsLocalSanta && Match.LocalPlayer != null
                && Match.LocalPlayer.GetComponent<PlayerStats>().isAlive, 20f, other), "not back as a hunter");
            Assert.Equal(MultiplayerTeams.Team.red, Match.LocalPlayer.GetComponent<PlayerStats>().PlayerTeam);
            Assert.Equal(other.User.Id, (int)other.WaitFor("gn_new2027_state", m => m["claimantUserId"] != null)["santaUserId"]);

            // The hunter holds the rifle, with the snowball to throw: 4 takes it in hand, and after a throw it is there again.
            PlayerWeaponManager hunter = Match.LocalPlayer.GetComponent<PlayerWeaponManager>();
            Assert.Equal(Scenes.MadSantaRifle, hunter.CurrentWeapon.GetComponent<PlayerWeapon>().WeaponID);
            PlayerWeapon snowball = hunter.GetWeaponComponentById(Scenes.Snowball);
            Assert.True(Until(() => !TallaFen.TS.Controls.PlayerInputManager.instance.FreezePlayerControls, 5f, other), "controls frozen");
            Keyboard.current = new Keyboard();
            Keyboard.current.Press(Key.Digit1 + 3);
            Assert.True(Until(() => hunter.CurrentWeapon == snowball.gameObject, 2f, other), "no snowball in hand");
            Keyboard.current = null;
            Match.HoldFire(0.1f);
            Assert.NotNull(Object.FindAnyObjectByType<ThrownGrenade>());
            Assert.Equal(1, snowball.Ammoleft);
            Application.logMessageReceived -= log;
            Assert.DoesNotContain(errors, e => e.StartsWith("[New2027]"));

            // The round ends on the room's clock.
            int limit = System.Convert.ToInt32(MultiplayerNetwork.room.CustomProperties["tl"]);
            Assert.True(Until(() => gm.MatchEnded, limit + 20f, other), "round not ended");
        }
    }
}
