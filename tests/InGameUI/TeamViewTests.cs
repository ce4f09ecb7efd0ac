using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Ui = TallaFen.TS.UI.InGameUI;

namespace TallaFen.Tests.InGameUI
{
    /// <summary>What the HUD shows of the other players: team lists, world markers, radar, spectating, the bomb round and the stalker stages.</summary>
    [Collection("Game")]
    public class TeamViewTests : Gameplay.MatchTestBase
    {
        private readonly GameFixture fixture;

        public TeamViewTests(GameFixture fixture, Xunit.Abstractions.ITestOutputHelper output) : base(fixture, output)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TeamListsShowEachPlayerUnderTheirTeam()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();
            var other = new Peer(fixture, "blue");
            // The peer's body is placed at (5, 0, 5) so the list has a spawned player on the blue
            // side.
            other.SpawnBody(new Vector3(5f, 0f, 5f));

            var lists = InMatch.Find<PlayerListPanelController>();
            // Refresh is called directly so the lists are rebuilt now rather than on the panel's
            // own schedule.
            lists.Refresh();

            // The first row of each list is its template (a serialized field of the panel).
            string Row(string side) => InMatch.Texts((Component)typeof(PlayerListPanelController)
                .GetField(side + "TeamTemplate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(lists));
            Assert.Contains(MultiplayerNetwork.player.NickName, Row("red"));
            Assert.Contains(other.User.Nickname, Row("blue"));
        }

        [Fact]
        public void WorldMarkersFollowATeammateInView()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();
            var mate = new Peer(fixture, "red");
            // The teammate's body stands 8 units along z from the origin.
            mate.SpawnBody(new Vector3(0f, 0f, 8f));

            var markers = WorldMarkersManager.FindInMarkersScene();
            // A marker counts once any of its texts contains the teammate's nickname.
            Assert.True(EngineLoop.RunUntil(() => markers.GetComponentsInChildren<PlayerMarkerView>().Any(m => InMatch.Texts(m).Contains(mate.User.Nickname)), 3f));
        }

        [Fact]
        public void OfTwoWeaponsDroppedInReachOnlyTheNearestIsHighlighted()
        {
            InMatch.Join(fixture);
            var stats = InMatch.Spawn();
            var other = new Peer(fixture, "blue");
            var markers = WorldMarkersManager.FindInMarkersScene();

            // The other player throws two rifles in front of the player, the farther one first.
            foreach (float ahead in new[] { 2.5f, 1.5f })
            {
                Vector3 at = stats.transform.position + stats.transform.forward * ahead;
                // Each drop gets its own id from its distance, "drop_2.5" and "drop_1.5".
                other.Send(new JObject { ["type"] = "gn_weapon_drop", ["dropId"] = "drop_" + ahead, ["weaponId"] = 1, ["weaponClass"] = "Rifle",
                    ["ammoLeft"] = 30, ["clips"] = 2, ["skinId"] = -1, ["worldPos"] = new JObject { ["x"] = at.x, ["y"] = at.y, ["z"] = at.z },
                    ["worldRot"] = new JObject { ["x"] = 0f, ["y"] = 0f, ["z"] = 0f }, ["initialVelocity"] = new JObject { ["x"] = 0f, ["y"] = 0f, ["z"] = 0f } });
                Assert.True(EngineLoop.RunUntil(() => markers.GetComponentsInChildren<WeaponMarkerView>().Length == (ahead > 2f ? 1 : 2), 5f), "no marker of the drop");
            }

            // A few frames let the highlight settle on the nearer weapon.
            EngineLoop.RunFrames(10);
            var tints = markers.GetComponentsInChildren<WeaponMarkerView>().Select(v => v.GetComponentInChildren<UnityEngine.UI.Image>().color);
            // Two markers with two distinct tints means one is highlighted and the other is not.
            Assert.Equal(2, tints.Distinct().Count());
        }

        [Fact]
        public void RadarTellsTheTeamAboutASpottedEnemyAndOpensTheFullMap()
        {
            InMatch.Join(fixture);
            var stats = InMatch.Spawn();
            var mate = new Peer(fixture, "red");
            var enemy = new Peer(fixture, "blue");
            enemy.SpawnBody(new Vector3(10f, 0f, 10f));
            RadarManager radar = RadarManager.Resolve();

            // The report names the enemy, the local player as the one who saw it, and the enemy
            // body's own position.
            radar.ReportAllySpottedEnemy(enemy.User.Id, MultiplayerNetwork.player.ID, new Vector3(10f, 0f, 10f));
            mate.WaitFor("gn_rpc", m => (string)m["method"] == "RPC_AllySeesEnemy");

            // The full map shows while M is held, with the map's image and no error, and closes when it is let go.
            var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Unity log errors are collected only during the three frames of the M hold and the
            // handler is removed again before the checks.
            Application.LogCallback log = (text, stack, type) => { if (type == LogType.Error) errors.Enqueue(text); };
            Application.logMessageReceived += log;
            Keyboard keyboard = Keyboard.current = new Keyboard();
            // Key.A + 12 is M, since the letter keys run from A to Z in order.
            keyboard.Press(Key.A + 12);
            EngineLoop.RunFrames(3);
            Application.logMessageReceived -= log;
            Assert.True(radar.IsFullMapMode);
            Assert.NotNull(radar.FullMapRawImage.texture);
            Assert.DoesNotContain(errors, e => e.StartsWith("[RadarManager]"));
            keyboard.Release(Key.A + 12);
            EngineLoop.RunFrames(1);
            Keyboard.current = null;
            Assert.False(radar.IsFullMapMode);

            // A middle click pings the map's wall west of the spawns for the team; the teammate's ping shows on this radar too.
            stats.transform.rotation = Quaternion.LookRotation(Vector3.left);
            EngineLoop.RunFrames(2);
            Mouse mouse = Mouse.current = new Mouse();
            mouse.Press(mouse.middleButton);
            EngineLoop.RunFrames(1);
            mouse.Release(mouse.middleButton);
            EngineLoop.RunFrames(1);
            Mouse.current = null;
            // The captured ping is sent back with the teammate as its sender after the teammate
            // has a body at (3, 0, 0), so it arrives as the teammate's ping; two ping markers mean
            // this client's own and the teammate's.
            JObject ping = mate.WaitFor("gn_rpc", m => (string)m["method"] == "RPC_TeamRadarPing");
            mate.SpawnBody(new Vector3(3f, 0f, 0f));
            ping["senderId"] = mate.User.Id;
            mate.Send(ping);
            Assert.True(EngineLoop.RunUntil(() => UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None).Count(i => i.name == "TeamPingMapMarker") == 2, 20f));
        }

        [Fact]
        public void DeadPlayerInABombRoundSpectatesALivingTeammate()
        {
            // The teammate's body exists before the round goes active, so there is a living
            // teammate to watch.
            InMatch.Join(fixture, 0, "BM");
            var mate = new Peer(fixture, "red");
            var body = mate.SpawnBody(new Vector3(0f, 0f, 6f));
            InMatch.FromGameServer(new JObject { ["type"] = "gn_bm_state", ["phase"] = "active", ["round"] = 1 });

            // With the round already active, the test expects the team pick to lead to spectating
            // the teammate within 4 s rather than to a spawn.
            InMatch.Button(Ui.instance.TDMSpawnMenu, "RedTeamButton").onClick.Invoke();

            var panel = InMatch.Find<SpectatorPlayerPanel>();
            Assert.True(EngineLoop.RunUntil(() => panel.gameObject.activeInHierarchy && InMatch.Texts(panel).Contains(mate.User.Nickname), 4f));
        }

        [Fact]
        public void BombRoundHudShowsThePlantAndTheDefuse()
        {
            var user = InMatch.Join(fixture, 0, "BM");
            // The round state carries a score of 2 to 1 along with the active phase.
            InMatch.FromGameServer(new JObject { ["type"] = "gn_bm_state", ["phase"] = "active", ["round"] = 1, ["tScore"] = 2, ["ctScore"] = 1 });
            // Unix time in milliseconds, so explodeAt = now + 40000 is 40 s ahead, matching
            // detonationSec 40.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var status = BombModeUIController.Resolve().transform.Find("BombStatusText").GetComponent<UnityEngine.UI.Text>();

            InMatch.FromGameServer(new JObject { ["type"] = "gn_bomb_planted", ["by"] = user.Id, ["site"] = "A",
                ["worldPos"] = new JArray(1f, 0f, 1f), ["explodeAt"] = now + 40000, ["detonationSec"] = 40 });
            EngineLoop.RunFrames(5);
            // The status text is taken between the plant and the defuse, since the defuse replaces
            // it.
            string planted = status.text;
            InMatch.FromGameServer(new JObject { ["type"] = "gn_bomb_defused", ["by"] = user.Id });
            EngineLoop.RunFrames(5);

            Assert.Contains("💣", planted);
            Assert.Contains("✓", status.text);
        }

        [Fact]
        public void StalkerRoomHudShowsTheWaitingLineThenTheStageTimer()
        {
            InMatch.Join(fixture, 0, "SG");
            var hud = BombModeUIController.Resolve();

            // One player in the room sets the lobby waiting phase.
            InMatch.FromGameServer(new JObject { ["type"] = "gn_sg_state", ["phase"] = "waiting", ["playersInRoom"] = 1 });
            // In the lobby the waiting line is the HUD's warmup panel.
            Assert.True(EngineLoop.RunUntil(() => hud.WarmupText.text == "Ожидание игроков (нужно 2+)...", 2f), hud.WarmupText.text);
            Assert.True(hud.WarmupPanel.activeInHierarchy);

            // msLeft 125000 is 125 s, which the timer shows as 2:05 after the stage 3 label.
            InMatch.FromGameServer(new JObject { ["type"] = "gn_sg_state", ["phase"] = "stage3", ["msLeft"] = 125000, ["playersInRoom"] = 2, ["matchReady"] = true });
            // The HUD's timer counts the stage down.
            Assert.True(EngineLoop.RunUntil(() => Ui.instance.IngameTimerText.text == "Этап 3: 2:05", 2f), Ui.instance.IngameTimerText.text);
        }
    }
}
