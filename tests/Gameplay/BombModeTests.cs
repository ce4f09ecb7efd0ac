// Bomb mode on the project's own room server: `host -- server` runs in a process of its own, as README starts it,
// and the client plays on it from the program's start with the menu's test-server toggle on. The room server keeps
// the round (phases, carrier, plant, fuse, money) on its own clock, the wall clock, so these frames run in real time.
using System;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.Tests.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    [Collection("Game")]
    public class BombModeTests : MatchTestBase
    {
        private readonly RoomServerProcess _server;

        public BombModeTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
            _server = new RoomServerProcess();
            // The menu's test-server toggle on, as the settings stored it (it applies at the next start).
            PlayerPrefs.SetInt(MultiplayerSettings.UseTestServerPreferenceKey, 1);
        }

        public override void Dispose()
        {
            base.Dispose();
            _server.Dispose();
        }

        private static BombManager Bm => BombManager.Instance;

        /// <summary>Holds a key (W forward, S back) until the condition holds.</summary>
        private static bool Walk(Key key, Func<bool> until)
        {
            Keyboard.current = new Keyboard();
            try
            {
                return Net.RealtimeUntil(() => { Keyboard.current.Press(key); return until(); }, 6f);
            }
            finally
            {
                Keyboard.current = null;
            }
        }

        [Fact]
        public void TheRoomServersBombMatchRunsWarmupAndTheRoundAndTheCarrierBuysThenPlantsOnSite()
        {
            GameManager gm = Match.Join(_fixture, "BM");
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

            Assert.True(Walk(Key.W, () => Bm.IsInPlantSite(mover)), "walked to " + mover.transform.position);
            mover.GetComponent<PlayerWeaponManager>().SwitchToWeapon(WeaponClass.Bomb);
            EngineLoop.RunFrames(15);
            PlayerInputManager.instance.testMobileUI = true;
            FixedButton fire = PlayerInputManager.instance.inputMobile.fire;
            fire.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            Assert.True(Net.RealtimeUntil(() => gm.IsBombPlanted, 6f), "not planted at " + mover.transform.position);
            fire.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));
            Assert.False(mover.hasBomb);
            Assert.InRange(Bm.GetBombSecondsLeft(), 35f, 40f);
        }
    }
}
