// Bomb mode on the project's own room server: `host -- server` runs in a process of its own, as README starts it,
// and the client plays on it from the program's start with the menu's test-server toggle on. The room server keeps
// the round (phases, carrier, plant, fuse, money) on its own clock, the wall clock, so these frames run in real time.
using System;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using TallaFen.Tests.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    [Collection("Game")]
    public class BombModeTests : RoomServerMatchTestBase
    {
        public BombModeTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
        }

        private static BombManager Bm => BombManager.Instance;

        /// <summary>Holds a key (W forward, S back) until the condition holds, then lets go of it.</summary>
        private static bool Hold(Key key, Func<bool> until, float seconds = 6f)
        {
            Keyboard keyboard = Keyboard.current = new Keyboard();
            try
            {
                keyboard.Press(key);
                return Net.RealtimeUntil(until, seconds);
            }
            finally
            {
                keyboard.Release(key);
                EngineLoop.RunFrames(1);
                Keyboard.current = null;
            }
        }

        /// <summary>Walks forward until the condition holds: W, or on a phone the joystick pushed up.</summary>
        private static bool WalkForward(Func<bool> until, float seconds = 6f)
        {
            if (!Application.isMobilePlatform)
            {
                return Hold(Key.W, until, seconds);
            }
            Joystick stick = Match.PushStick(Vector2.up);
            try
            {
                return Net.RealtimeUntil(until, seconds);
            }
            finally
            {
                stick.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null) { pointerId = 1 });
            }
        }

        /// <summary>The controls' shop button: whether the shop opened.</summary>
        private static bool ShopOpens()
        {
            Match.Control("openShopButton").onClick.Invoke();
            EngineLoop.RunFrames(10);
            return ShopMenu.instance.IsShopOpenForInput();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheRoomServersBombMatchRunsWarmupAndTheRoundAndTheCarrierBuysThenPlantsOnSite(bool phone)
        {
            GameManager gm = Match.Join(_fixture, "BM", phone: phone);
            Assert.True(MultiplayerNetwork.IsServerAuthoritativeTdmRoom);
            Match.ChooseTeam(red: true);
            Assert.True(Net.RealtimeUntil(() => Bm.ServerPhase == "warmup", 5f), Bm.ServerPhase);
            Assert.True(Net.RealtimeUntil(() => Bm.ServerPhase == "freeze", 12f), Bm.ServerPhase);
            Assert.True(Net.RealtimeUntil(() => Bm.ServerPhase == "active", 15f), Bm.ServerPhase);
            // The freeze respawned the player, the only terrorist: he carries the bomb.
            PlayerMovementController mover = Match.LocalPlayer.GetComponent<PlayerMovementController>();
            Assert.True(Net.RealtimeUntil(() => mover.hasBomb, 3f), "no bomb");

            // In his buy zone within the round's buy window he buys a grenade.
            Assert.True(BmMapZoneRegistry.IsLocalPlayerInBuyZone(), "spawned at " + mover.transform.position);
            int money = gm.PlayerMoney;
            Match.Buy(Match.HeGrenade);
            Assert.Equal(money - gm.GetBombModeWeaponPrice(Match.HeGrenade), gm.PlayerMoney);

            // He walks to the site's middle, so that the room server's correction of his walk leaves him on the site.
            Assert.True(WalkForward(() => Bm.IsInPlantSite(mover) && mover.transform.position.z > 12f), "walked to " + mover.transform.position);
            mover.GetComponent<PlayerWeaponManager>().SwitchToWeapon(WeaponClass.Bomb);
            EngineLoop.RunFrames(15);
            // He holds fire (the left mouse button; on a phone the fire button) until the bomb is planted.
            Match.PressFire();
            try
            {
                Assert.True(Net.RealtimeUntil(() => gm.IsBombPlanted, 20f), "not planted at " + mover.transform.position);
            }
            finally
            {
                Match.ReleaseFire();
            }
            Assert.False(mover.hasBomb);
            Assert.InRange(Bm.GetBombSecondsLeft(), 35f, 40f);
        }

        [Fact]
        public void Defuse_TheCounterTerroristHoldsTheDefuseKeyAtThePlantedBombAndWinsTheRound()
        {
            GameManager gm = Match.Join(_fixture, "BM", phone: true);
            // A terrorist's client on the room server: the round's only terrorist carries the bomb.
            Peer carrier = Peer.Game(_fixture, Net.NewUser(_fixture), MultiplayerSettings.LoadFromResources().TestServerUdpPort);
            carrier.Send(new JObject { ["type"] = "gn_join_room", ["roomName"] = MultiplayerNetwork.room.Name });
            carrier.WaitFor("gn_joined_room");
            carrier.Send(new JObject { ["type"] = "gn_set_player_props", ["targetPlayerId"] = carrier.User.Id, ["props"] = new JObject { ["team"] = "red" } });
            Match.ChooseTeam(red: false);
            bool Live(Func<bool> condition, float seconds) => Net.RealtimeUntil(() => { carrier.Transport.PollUdpPing(); return condition(); }, seconds);
            Assert.True(Live(() => Bm.ServerPhase == "active", 25f), Bm.ServerPhase);
            // He plants on site A within his reach of his spawn.
            var bomb = new Vector3(0f, 0f, 4f);
            carrier.Send(new JObject { ["type"] = "gn_bomb_plant_request", ["site"] = "A", ["worldPos"] = new JArray(bomb.x, bomb.y, bomb.z) });
            Assert.True(Live(() => gm.IsBombPlanted, 20f), "not planted");

            // On his phone the counter-terrorist walks from his spawn to the bomb with the joystick and holds the controls' defuse button.
            Transform me = Match.LocalPlayer.transform;
            me.rotation = Quaternion.LookRotation(Vector3.Scale(bomb - me.position, new Vector3(1f, 0f, 1f)));
            Assert.True(WalkForward(() => { carrier.Transport.PollUdpPing(); return Vector3.Distance(me.position, bomb) < 2f; }, 10f), "walked to " + me.position);
            FixedButton defuse = ControlsSceneUIBridge.Instance.transform.Find("defuseButton").GetComponent<FixedButton>();
            Assert.True(Live(() => defuse.gameObject.activeInHierarchy, 2f), "no defuse button at " + me.position);
            defuse.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            Assert.True(Live(() => Bm.IsDefuseLock, 2f), "no defuse at " + me.position);
            float started = Time.unscaledTime;
            Assert.True(Live(() => Bm.ServerPhase == "round_end", 8f), Bm.ServerPhase);
            defuse.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));

            Assert.InRange(Time.unscaledTime - started, 4.9f, 6f);
            Assert.False(gm.IsBombPlanted);
            Assert.True(Live(() => gm.TeamScoreCounterTerrorists == 1, 20f), "counter-terrorists " + gm.TeamScoreCounterTerrorists);
            Assert.Equal(0, gm.TeamScoreTerrorists);
        }

        [Fact]
        public void BuyWindow_TheShopSellsOnlyInTheBuyZoneAndUntilTheRoundsWindowRunsOut()
        {
            Match.Join(_fixture, "BM");
            Match.ChooseTeam(red: true);
            Assert.True(Net.RealtimeUntil(() => Bm.ServerPhase == "freeze", 12f), Bm.ServerPhase);
            float freezeAt = Time.unscaledTime;
            Assert.True(Net.RealtimeUntil(() => Bm.ServerPhase == "active", 15f), Bm.ServerPhase);
            // The shop that the freeze opened is closed with its button.
            ShopMenu shop = ShopMenu.instance;
            shop.ShopCloseButton.onClick.Invoke();
            EngineLoop.RunFrames(2);
            Transform me = Match.LocalPlayer.transform;
            Vector3 spawn = me.position;
            Assert.True(BmMapZoneRegistry.IsLocalPlayerInBuyZone(), "spawned at " + spawn);
            Assert.True(ShopOpens(), "in the buy zone within the window");

            // Out of the zone the open shop closes and does not open again.
            Assert.True(Hold(Key.W, () => !BmMapZoneRegistry.IsLocalPlayerInBuyZone()), "still in the zone at " + me.position);
            Hold(Key.W, () => false, 0.5f);
            Assert.True(EngineLoop.RunUntil(() => !shop.IsShopOpenForInput(), 1f), "the shop stays open out of the zone");
            Assert.False(ShopOpens());
            // Back at his spawn in the zone it opens again.
            Assert.True(Hold(Key.S, () => me.position.z <= spawn.z), "not back at " + me.position);
            Net.RealtimeUntil(() => false, 0.5f);
            Assert.True(BmMapZoneRegistry.IsLocalPlayerInBuyZone(), "back at " + me.position);
            Assert.True(ShopOpens(), "back in the zone");

            // The round's window (at least 35 s from the start of the freeze) runs out: the shop closes for good.
            Assert.True(EngineLoop.RunUntil(() => !shop.IsShopOpenForInput(), 50f, 0.1f), "the shop stays open");
            Assert.True(Time.unscaledTime - freezeAt >= 35f, "closed " + (Time.unscaledTime - freezeAt) + " s after the freeze began");
            Assert.Equal("active", Bm.ServerPhase);
            Assert.True(BmMapZoneRegistry.IsLocalPlayerInBuyZone());
            Assert.False(ShopOpens());
        }
    }
}
