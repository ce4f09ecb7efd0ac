// Bomb mode: the round logic (phases, carrier, plant, fuse, money) is the dedicated room server's
// (UnityRoomUdpServer), started in-process; the client reaches it as the program does when its
// multiplayer settings select the test server.
using System;
using System.Net;
using System.Net.Sockets;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    [Collection("Game")]
    public class BombModeTests : IDisposable
    {
        private readonly ITestOutputHelper _out;
        private readonly GameFixture _fixture;
        private readonly MultiplayerSettings _settings;
        private readonly int _port;

        public BombModeTests(GameFixture fixture, ITestOutputHelper output)
        {
            fixture.Reset();
            _fixture = fixture;
            _out = output;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                _port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            Environment.SetEnvironmentVariable("TS_GAME_UDP_PORT", _port.ToString());
            var server = new GameObject("UnityRoomUdpServer");
            UnityEngine.Object.DontDestroyOnLoad(server);
            server.AddComponent<UnityRoomUdpServer>();
            _settings = ScriptableObject.CreateInstance<MultiplayerSettings>();
            _settings.UseTestServer = true;
            _settings.TestServerAddress = "127.0.0.1";
            _settings.TestServerUdpPort = _port;
            Resources.Register("PhotonServerSettings", _settings);
            EngineLoop.RunFrames(1);
        }

        public void Dispose()
        {
            foreach (var e in EngineLoop.Exceptions) _out.WriteLine(e.ToString());
            Match.Leave();
            UnityEngine.Object.DestroyImmediate(_settings);
        }

        /// <summary>Joins a BM room on the room server; the map holds plant site A and the bomb weapon's id.</summary>
        private GameManager JoinBombMatch()
        {
            SceneManager.sceneLoaded += Site;
            try
            {
                return Match.Join(_fixture, "BM");
            }
            finally
            {
                SceneManager.sceneLoaded -= Site;
            }
        }

        private static void Site(Scene scene, LoadSceneMode mode)
        {
            GameManager.instance.BombWeaponID = Match.Bomb;
            var site = new GameObject("SiteA").AddComponent<BombZone>();
            site.transform.position = SiteA;
            site.transform.localScale = new Vector3(8f, 4f, 8f);
        }

        /// <summary>Plant site A, a few steps in front of the red spawn.</summary>
        private static readonly Vector3 SiteA = new Vector3(0f, 1f, 8f);

        private static BombManager Bm => BombManager.Instance;

        private static bool RunUntil(Func<bool> condition) => EngineLoop.RunUntil(condition, 4f, 0.1f);

        [Fact]
        public void PlantThenExplode_TheCarrierPlantsOnSiteAndTheTerroristsWinTheRound()
        {
            GameManager gm = JoinBombMatch();
            Match.ChooseTeam(red: true);
            Assert.True(RunUntil(() => Bm.ServerPhase == "active"), Bm.ServerPhase);
            // The freeze respawned the player: the round's own object.
            PlayerMovementController mover = Match.LocalPlayer.GetComponent<PlayerMovementController>();
            Assert.True(RunUntil(() => mover.hasBomb), "no bomb");
            Keyboard.current = new Keyboard();
            try
            {
                Assert.True(EngineLoop.RunUntil(() => { Keyboard.current.Press(Key.W); return Bm.IsInPlantSite(mover); }, 3f), "walked to " + mover.transform.position);
            }
            finally
            {
                Keyboard.current = null;
            }
            PlayerWeaponManager wm = mover.GetComponent<PlayerWeaponManager>();
            wm.SwitchToWeapon(WeaponClass.Bomb);
            EngineLoop.RunFrames(15);
            PlayerInputManager.instance.testMobileUI = true;

            Match.HoldFire(3.6f);

            Assert.True(RunUntil(() => gm.IsBombPlanted), "not planted");
            Assert.False(mover.hasBomb);
            Assert.InRange(Bm.GetBombSecondsLeft(), 35f, 40f);
            Assert.True(RunUntil(() => Bm.ServerPhase == "round_end"), Bm.ServerPhase);
            Assert.False(gm.IsBombPlanted);
            Assert.Equal(1, gm.TeamScoreTerrorists);
            Assert.Equal(800 + 3250, gm.PlayerMoney);
        }
    }
}
