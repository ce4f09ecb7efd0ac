/*
 * Drives match tests through the Match helpers: most facts join a room from the program's start,
 * spawn or pick a team, get a weapon by gun game order or the shop, then act through the on-screen
 * controls, a virtual keyboard or the fire button and check what appears in the scene.
 * MatchTestBase resets the shared fixture before each test, and after it writes out the engine's
 * exceptions and leaves the room. The throw physics facts call GrenadeThrowPhysics directly, with
 * no match.
 */
using System.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, so these never share the engine with
    /// another "Game" test at the same time.
    /// </summary>
    [Collection("Game")]
    public class MatchFlowTests : MatchTestBase
    {
        public MatchFlowTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
        }

        [Fact]
        public void DropAndPickUp_TheDroppedRifleLandsAheadAndThePlayerWalksOverItAndTakesItBackWithE()
        {
            // Gun game: the rifle is the order's first weapon (drops are off in team deathmatch).
            Match.Join(_fixture, "DM");
            Transform me = Match.Spawn().transform;
            PlayerWeaponManager wm = me.GetComponent<PlayerWeaponManager>();
            // Waits for the rifle rather than asserting at once, since Spawn returns once the
            // controls unfreeze.
            Assert.True(EngineLoop.RunUntil(() => wm.HasWeapon(Match.Rifle), 20f));

            Match.Control("dropButton").onClick.Invoke();

            // Checked with no frame run, so the drop takes the rifle out of the inventory within
            // the click itself.
            Assert.False(wm.HasWeapon(Match.Rifle));
            DroppedWeaponPickup drop = null;
            // The assignment inside the lambda keeps the found pickup for the checks below.
            Assert.True(EngineLoop.RunUntil(() => (drop = Object.FindAnyObjectByType<DroppedWeaponPickup>()) != null, 20f));
            Assert.Equal(Match.Rifle, drop.WeaponId);
            // Thrown ahead, it falls and comes to rest on the floor.
            Assert.True(EngineLoop.RunUntil(() => drop.GetComponent<Rigidbody>().linearVelocity == Vector3.zero, 20f));
            // The collider's bottom within 1 cm of height 0 means it lies on the floor, not
            // hovering or sunk.
            Assert.InRange(drop.GetComponent<Collider>().bounds.min.y, -0.01f, 0.01f);
            // The dot product with the facing direction is the distance ahead of the player, here
            // 0.3 to 3 m.
            Assert.InRange(Vector3.Dot(drop.transform.position - me.position, me.forward), 0.3f, 3f);
            // The player walks over it (his self-pickup block still holds) and, past it, takes it back with E.
            Keyboard keyboard = Keyboard.current = new Keyboard();
            try
            {
                keyboard.Press(Key.W);
                // Fifteen frames of W carry the player over and past the weapon.
                EngineLoop.RunFrames(15);
                keyboard.Release(Key.W);
                EngineLoop.RunFrames(2);
                // Now 1 to 3 m beyond the drop along his facing, and still without the rifle.
                Assert.InRange(Vector3.Dot(me.position - drop.transform.position, me.forward), 1f, 3f);
                Assert.False(wm.HasWeapon(Match.Rifle));
                Assert.True(EngineLoop.RunUntil(() => WeaponDropManager.Instance.IsNearestPickupAvailable(), 20f));
                keyboard.Press(Key.E);
                Assert.True(EngineLoop.RunUntil(() => wm.HasWeapon(Match.Rifle), 20f));
            }
            finally
            {
                Keyboard.current = null;
            }
            EngineLoop.RunFrames(2);
            // Taking it back removes the pickup object from the scene.
            Assert.Null(Object.FindAnyObjectByType<DroppedWeaponPickup>());
        }

        [Fact]
        public void SmokeGrenade_GoesOffAfterRestingOnTheFloorAndItsCloudBlocksSight()
        {
            Match.Join(_fixture, "TDM");
            PlayerStats me = Match.ChooseTeam(red: true);
            Match.Buy(Match.SmokeGrenade);

            // HoldFire runs ceil(0.1 * 30) = 3 frames, the short hold that the theory below calls
            // a near throw.
            Match.HoldFire(0.1f);
            ThrownGrenade smoke = Object.FindAnyObjectByType<ThrownGrenade>();
            Assert.Equal(GrenadeKind.Smoke, smoke.Kind);
            // It lands a few metres ahead and lies there before it goes off.
            Assert.True(EngineLoop.RunUntil(() => smoke.GetComponent<Rigidbody>().linearVelocity == Vector3.zero, 20f), "in the air at " + smoke.transform.position);
            Assert.InRange(smoke.transform.position.y, 0f, 0.2f);
            Vector3 spot = smoke.transform.position;
            // Measured on z alone, the axis the spawned player faces here.
            Assert.InRange(spot.z - me.transform.position.z, 2f, 5f);
            // After 30 more frames the grenade still exists, so it lies a while before going off.
            EngineLoop.RunFrames(30);
            Assert.NotNull(smoke);
            // Unity's overloaded == reports a destroyed object as null, so this waits for the
            // detonation.
            Assert.True(EngineLoop.RunUntil(() => smoke == null, 20f));

            Vector3 eye = Vector3.up * 1.5f;
            // A 12 m segment at eye height straight through the cloud's spot is blocked; the same
            // segment 30 m further along z is not.
            Assert.True(PlayerStats.IsSmokeBlockingSegment(spot + eye + Vector3.left * 6f, spot + eye + Vector3.right * 6f));
            Assert.False(PlayerStats.IsSmokeBlockingSegment(spot + eye + new Vector3(-6f, 0f, 30f), spot + eye + new Vector3(6f, 0f, 30f)));
        }

        [Theory]
        [InlineData(0.1f, true, 215f, 1.5f)]
        [InlineData(0.2f, false, 1000f, 1.65f)]
        public void ThrowPhysics_ATapLobsSoftlyAndAHoldThrowsHard(float hold, bool near, float force, float releaseY)
        {
            // Starts at height 1.6 facing +z; only the hold time differs between the two cases.
            GrenadeThrowPhysics.ThrowSetup t = GrenadeThrowPhysics.Compute(new Vector3(0f, 1.6f, 0f), Vector3.forward, null, hold, GrenadeKind.HE);

            Assert.Equal(near, t.nearThrow);
            Assert.Equal(force, t.velocity.magnitude, 1);
            Assert.Equal(releaseY, t.position.y, 3);
            // Both throws go up and forward, more forward than up.
            Assert.True(t.velocity.y > 0f && t.velocity.z > t.velocity.y);
        }

        [Fact]
        public void ThrowPhysics_AnAimedThrowLeavesAt20MetresPerSecondTowardTheTarget()
        {
            Vector3 from = new Vector3(0f, 1.5f, 0f), target = new Vector3(8f, 0f, 6f);

            // The returned velocity is scaled by 0.02 before its length is checked against 20.
            Vector3 v = GrenadeThrowPhysics.ComputeTowardPoint(from, target, null).velocity * 0.02f;

            Assert.Equal(20f, v.magnitude, 1);
            // From sits straight above the origin, so the horizontal aim should lie within 30.5°
            // of the target's own direction.
            Assert.InRange(Vector3.Angle(new Vector3(v.x, 0f, v.z), target), 0f, 30.5f);
            // With the target at the origin, directly below the start, the velocity is straight up
            // at 1000.
            Assert.Equal(Vector3.up * 1000f, GrenadeThrowPhysics.ComputeTowardPoint(from, Vector3.zero, null).velocity);
        }

        [Fact]
        public void Fire_AtAWallLeavesABulletHoleATracerAndAMuzzleFlash()
        {
            GameManager gm = Match.Join(_fixture, "TDM");
            PlayerStats me = Match.ChooseTeam(red: true);
            PlayerWeapon rifle = Match.Buy(Match.Rifle).CurrentWeapon.GetComponent<PlayerWeapon>();
            // The map's wall west of the spawns: the player turns to face it.
            BoxCollider wall = Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Single(b => b.name == "Wall");
            // Facing -x turns the player toward the wall.
            me.transform.rotation = Quaternion.LookRotation(Vector3.left);
            EngineLoop.RunFrames(2);
            // Presses the on-screen fire button directly, whatever the platform.
            var fire = PlayerInputManager.instance.inputMobile.fire;

            fire.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            // One frame is enough for the tracer and the muzzle flash.
            EngineLoop.RunFrames(1);

            Assert.Contains(Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None), l => l.enabled && l.gameObject.activeInHierarchy && l.positionCount >= 2);
            Assert.Contains(rifle.Weaponbarrel.GetComponentsInChildren<ParticleSystem>(), p => p.isPlaying);
            // The hole sticks to the wall's face.
            Assert.True(EngineLoop.RunUntil(() => wall.transform.childCount > 0, 20f));
            Transform hole = wall.transform.GetChild(0);
            Assert.Equal(gm.BulletImpactConcrete.name, hole.name);
            // The hole's x matches the wall's max-x face to one decimal, the face toward the
            // player.
            Assert.Equal(wall.bounds.max.x, hole.position.x, 1);
            fire.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));
        }

        [Fact]
        public void TrainingRange_ShootingTheStartButtonCountsDownThenATargetStands()
        {
            Match.Join(_fixture, "TDM");
            PlayerStats me = Match.ChooseTeam(red: true);
            PlayerWeapon rifle = Match.Buy(Match.Rifle).CurrentWeapon.GetComponent<PlayerWeapon>();
            TrainingMode range = Object.FindAnyObjectByType<TrainingMode>();
            void TurnTo(Vector3 point)
            {
                // Scaling by (1, 0, 1) drops the height difference, so the player only turns about
                // the vertical axis.
                me.transform.rotation = Quaternion.LookRotation(Vector3.Scale(point - me.transform.position, new Vector3(1f, 0f, 1f)));
                EngineLoop.RunFrames(2);
            }

            // The player turns to the range's board and shoots its start button (at eye height).
            TurnTo(range.StartStopButton.transform.position);
            // One thirtieth of a second gives CeilToInt(1) = 1 frame of fire.
            Match.HoldFire(1f / 30f);

            // "3" is the countdown's first number, shown right after the start button is hit.
            Assert.Equal("3", range.ScoreText.text);
            Transform dummy = null;
            Transform StandingDummy() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .FirstOrDefault(t => t.name.StartsWith("DummyCharacter_Training") && t.gameObject.activeInHierarchy);
            Assert.True(EngineLoop.RunUntil(() => (dummy = StandingDummy()) != null, 20f));

            // Left unshot, the static target stands for its respawn time (easy: 4 s), then another one takes its place.
            Transform first = dummy;
            // The first dummy must be destroyed and a new active one found.
            Assert.True(EngineLoop.RunUntil(() => first == null && (dummy = StandingDummy()) != null, 20f));

            // The shots that hit the standing target count the rifle's damage on the board.
            TurnTo(dummy.position);
            Match.HoldFire(0.3f);
            // Takes the text before '|', strips its label and parses the damage number.
            int damage = int.Parse(range.ScoreText.text.Split('|')[0].Replace("УРОН:", "").Trim());
            // Every hit adds the rifle's full damage, so the total is a positive multiple of it.
            Assert.True(damage > 0 && damage % rifle.Damage == 0, range.ScoreText.text);
        }
    }
}
