// Bomb mode: the round logic (phases, carrier, plant, fuse, money) is the dedicated room server's
// (UnityRoomUdpServer), started in-process; the client reaches it as the program does when its
// multiplayer settings select the test server.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.Tests.Multiplayer;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    [Collection("Game")]
    public class BombModeTests : MatchTestBase
    {
        private readonly MultiplayerSettings _settings;
        private readonly int _port;

        public BombModeTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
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

        public override void Dispose()
        {
            base.Dispose();
            UnityEngine.Object.DestroyImmediate(_settings);
        }

        /// <summary>Joins a BM room on the room server; the map holds plant site A (and what <paramref name="map"/> adds).</summary>
        private GameManager JoinBombMatch(UnityAction<Scene, LoadSceneMode> map = null)
        {
            return Match.Join(_fixture, "BM", map: Match.AddSiteA + map);
        }

        private static BombManager Bm => BombManager.Instance;

        private static bool RunUntil(Func<bool> condition) => EngineLoop.RunUntil(condition, 4f, 0.1f);

        /// <summary>Runs frames, pumping the other player's client, until the condition holds.</summary>
        private static bool RunWith(Func<bool> condition, Peer peer) => EngineLoop.RunUntil(() => { peer.Transport.PollUdpPing(); return condition(); }, 4f, 0.1f);

        /// <summary>A second player's client on the room server, joined to this room as a terrorist.</summary>
        private Peer Terrorist()
        {
            Peer peer = Peer.Game(_fixture, Net.NewUser(_fixture), _port);
            peer.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            peer.WaitFor("gn_joined_room");
            peer.Send(new JObject { ["type"] = "gn_set_player_props", ["targetPlayerId"] = peer.User.Id, ["props"] = new JObject { ["team"] = "red" } });
            return peer;
        }

        /// <summary>The counter-terrorists' spawn zone on the map, where the carrier (who has no body here) plants within his reach.</summary>
        private static void CtSpawnZone(Scene scene, LoadSceneMode mode)
        {
            var zone = new GameObject("CtSpawn").AddComponent<BmTeamSpawnZone>();
            zone.team = BmTeamSpawnZone.SpawnTeam.Blue;
            zone.zoneSize = new Vector3(1f, 2.5f, 1f);
            zone.transform.position = BombSpot;
        }

        private static readonly Vector3 BombSpot = new Vector3(0f, 0f, 4f);

        [Fact]
        public void Defuse_TheCounterTerroristHoldsDefuseForItsTimeAndWinsTheRound()
        {
            GameManager gm = JoinBombMatch(CtSpawnZone);
            Peer carrier = Terrorist();
            Match.ChooseTeam(red: false);
            Assert.True(RunWith(() => Bm.ServerPhase == "active", carrier), Bm.ServerPhase);
            carrier.Send(new JObject { ["type"] = "gn_bomb_plant_request", ["site"] = "A", ["worldPos"] = new JArray(BombSpot.x, BombSpot.y, BombSpot.z) });
            Assert.True(RunWith(() => gm.IsBombPlanted, carrier), "not planted");
            PlayerInputManager.instance.testMobileUI = true;
            FixedButton defuse = TallaFen.TS.UI.ControlsSceneUIBridge.Instance.transform.Find("defuseButton").GetComponent<FixedButton>();
            defuse.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            Assert.True(RunWith(() => Bm.IsDefuseLock, carrier), "at " + Match.LocalPlayer.transform.position);
            float started = Time.unscaledTime;
            Assert.True(RunWith(() => Bm.ServerPhase == "round_end", carrier), Bm.ServerPhase);
            defuse.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));
            Assert.InRange(Time.unscaledTime - started, 4.9f, 5.5f);
            Assert.False(gm.IsBombPlanted);
            Assert.Equal(1, gm.TeamScoreCounterTerrorists);
        }

        /// <summary>The terrorists' buy zone around their spawn.</summary>
        private static void TBuyZone(Scene scene, LoadSceneMode mode)
        {
            var zone = new GameObject("TBuy").AddComponent<BmBuyZone>();
            zone.useTransformScale = false;
            zone.zoneSize = new Vector3(6f, 3f, 6f);
            zone.transform.position = new Vector3(0f, 1f, 0f);
        }

        /// <summary>Holds a key (W forward, S back) until the condition holds.</summary>
        private static bool Walk(Key key, Func<bool> until)
        {
            Keyboard.current = new Keyboard();
            try
            {
                return EngineLoop.RunUntil(() => { Keyboard.current.Press(key); return until(); }, 3f);
            }
            finally
            {
                Keyboard.current = null;
            }
        }

        private static bool ShopOpens()
        {
            TallaFen.TS.UI.ShopMenu.instance.OpenShop();
            EngineLoop.RunFrames(10);
            return TallaFen.TS.UI.ShopMenu.instance.IsShopOpenForInput();
        }

        [Fact]
        public void BuyWindow_TheShopSellsOnlyInTheBuyZoneAndWithinTheRoundsBuyWindow()
        {
            GameManager gm = JoinBombMatch(TBuyZone);
            Match.ChooseTeam(red: true);
            Assert.True(RunUntil(() => Bm.ServerPhase == "freeze"), Bm.ServerPhase);
            float windowEnd = Time.unscaledTime + 35f; // the round's buy window: 35 s from the start of freeze
            Assert.True(RunUntil(() => Bm.ServerPhase == "active"), Bm.ServerPhase);
            Assert.True(BmMapZoneRegistry.IsLocalPlayerInBuyZone(), "spawned at " + Match.LocalPlayer.transform.position);
            Assert.True(ShopOpens());
            var shop = TallaFen.TS.UI.ShopMenu.instance;
            Enumerable.Range(0, shop.WeaponCategoriesContent.childCount).Select(i => shop.WeaponCategoriesContent.GetChild(i).GetComponent<Button>())
                .Single(b => b.GetComponent<Text>().text == TallaFen.TS.UI.GameLocalization.Translate("ГРАНАТЫ")).onClick.Invoke();
            EngineLoop.RunFrames(5);
            Enumerable.Range(0, shop.WeaponItemsContent.childCount).Select(i => shop.WeaponItemsContent.GetChild(i))
                .Single(c => c.gameObject.activeSelf && c.GetComponent<Text>().text == "HE Grenade").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(800 - gm.GetBombModeWeaponPrice(Match.HeGrenade), gm.PlayerMoney);

            // Out of the zone the open shop closes and does not open again.
            Assert.True(Walk(Key.W, () => !BmMapZoneRegistry.IsLocalPlayerInBuyZone()), "still in the zone");
            Assert.True(RunUntil(() => !shop.IsShopOpenForInput()));
            Assert.False(ShopOpens());
            // Back in the zone it opens again, and closes for good when the window runs out.
            Assert.True(Walk(Key.S, () => Match.LocalPlayer.transform.position.z < 0f), "not back");
            EngineLoop.RunFrames(15);
            Assert.True(BmMapZoneRegistry.IsLocalPlayerInBuyZone(), "back at " + Match.LocalPlayer.transform.position);
            Assert.True(ShopOpens(), "in the zone within the window");
            EngineLoop.RunUntil(() => Time.unscaledTime > windowEnd + 1f, 4f, 0.1f);
            Assert.False(shop.IsShopOpenForInput());
            Assert.False(ShopOpens());
        }

        [Fact]
        public void PlantThenExplode_TheCarrierPlantsOnSiteAndTheTerroristsWinTheRound()
        {
            GameManager gm = JoinBombMatch();
            Match.ChooseTeam(red: true);
            Assert.True(RunUntil(() => Bm.ServerPhase == "active"), Bm.ServerPhase);
            // The freeze respawned the player: the round's own object.
            PlayerMovementController mover = Match.LocalPlayer.GetComponent<PlayerMovementController>();
            Assert.True(RunUntil(() => mover.hasBomb), "no bomb");
            Assert.True(Walk(Key.W, () => Bm.IsInPlantSite(mover)), "walked to " + mover.transform.position);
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
