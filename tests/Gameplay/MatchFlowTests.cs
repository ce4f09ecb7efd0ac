using System.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    using Hud = TallaFen.TS.UI.InGameUI;

    [Collection("Game")]
    public class MatchFlowTests : MatchTestBase
    {
        public MatchFlowTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
        }

        [Fact]
        public void DropAndPickUp_TheControlsDropTheRifleAndTakeItBack()
        {
            // Gun game: the rifle is the order's first weapon (drops are off in team deathmatch).
            Match.Join(_fixture, "DM");
            PlayerWeaponManager wm = Match.ChooseTeam(red: true).GetComponent<PlayerWeaponManager>();
            Assert.True(EngineLoop.RunUntil(() => wm.HasWeapon(Match.Rifle), 2f));

            Match.Control("dropButton").onClick.Invoke();

            Assert.False(wm.HasWeapon(Match.Rifle));
            DroppedWeaponPickup drop = null;
            Assert.True(EngineLoop.RunUntil(() => (drop = Object.FindAnyObjectByType<DroppedWeaponPickup>()) != null, 3f));
            Assert.Equal(Match.Rifle, drop.WeaponId);
            // The dropper can take it back once its self-pickup block has run out.
            Assert.True(EngineLoop.RunUntil(() => WeaponDropManager.Instance.IsNearestPickupAvailable(), 4f));
            Match.Control("pickupButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => wm.HasWeapon(Match.Rifle), 3f));
            EngineLoop.RunFrames(2);
            Assert.Null(Object.FindAnyObjectByType<DroppedWeaponPickup>());
        }

        [Fact]
        public void FlashGrenade_BlindsThePlayerNearTheBlastWithoutHurtingHim()
        {
            Match.Join(_fixture, "TDM");
            PlayerStats me = Match.ChooseTeam(red: true);
            Match.Buy(Match.FlashGrenade);
            RawImage blind = Hud.instance.FlashBlindBlendImage;

            Match.HoldFire(0.1f);

            Assert.True(EngineLoop.RunUntil(() => blind.color.a > 0.8f, 4f), "alpha " + blind.color.a);
            Assert.Equal(100, me.PlayerHealth);
        }

        [Fact]
        public void SmokeGrenade_GoesOffAfterRestingOnTheFloorAndItsCloudBlocksSight()
        {
            Match.Join(_fixture, "TDM");
            PlayerStats me = Match.ChooseTeam(red: true);
            Match.Buy(Match.SmokeGrenade);

            Match.HoldFire(0.1f);
            ThrownGrenade smoke = Object.FindAnyObjectByType<ThrownGrenade>();
            Assert.Equal(GrenadeKind.Smoke, smoke.Kind);
            // Where its flight ends (the engine stand-in has no dynamics): at rest on the floor.
            Vector3 spot = me.transform.position + new Vector3(0f, 0.2f, 4f);
            smoke.transform.position = spot;
            smoke.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            EngineLoop.RunFrames(30);
            Assert.NotNull(smoke);
            Assert.True(EngineLoop.RunUntil(() => smoke == null, 4f));

            Vector3 eye = Vector3.up * 1.5f;
            Assert.True(PlayerStats.IsSmokeBlockingSegment(spot + eye + Vector3.left * 6f, spot + eye + Vector3.right * 6f));
            Assert.False(PlayerStats.IsSmokeBlockingSegment(spot + eye + new Vector3(-6f, 0f, 30f), spot + eye + new Vector3(6f, 0f, 30f)));
        }

        [Theory]
        [InlineData(0.1f, true, 215f, 1.5f)]
        [InlineData(0.2f, false, 1000f, 1.65f)]
        public void ThrowPhysics_ATapLobsSoftlyAndAHoldThrowsHard(float hold, bool near, float force, float releaseY)
        {
            GrenadeThrowPhysics.ThrowSetup t = GrenadeThrowPhysics.Compute(new Vector3(0f, 1.6f, 0f), Vector3.forward, null, hold, GrenadeKind.HE);

            Assert.Equal(near, t.nearThrow);
            Assert.Equal(force, t.velocity.magnitude, 1);
            Assert.Equal(releaseY, t.position.y, 3);
            Assert.True(t.velocity.y > 0f && t.velocity.z > t.velocity.y);
        }

        [Fact]
        public void ThrowPhysics_AnAimedThrowLeavesAt20MetresPerSecondTowardTheTarget()
        {
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(100f, 1f, 100f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            Vector3 from = new Vector3(0f, 1.5f, 0f), target = new Vector3(8f, 0f, 6f);

            Vector3 v = GrenadeThrowPhysics.ComputeTowardPoint(from, target, null).velocity * 0.02f;

            Assert.Equal(20f, v.magnitude, 1);
            Assert.InRange(Vector3.Angle(new Vector3(v.x, 0f, v.z), target), 0f, 30.5f);
            Assert.Equal(Vector3.up * 1000f, GrenadeThrowPhysics.ComputeTowardPoint(from, Vector3.zero, null).velocity);
        }

        [Fact]
        public void Fire_AtAWallLeavesABulletHoleATracerAndAMuzzleFlash()
        {
            GameManager gm = Match.Join(_fixture, "TDM");
            PlayerStats me = Match.ChooseTeam(red: true);
            PlayerWeapon rifle = Match.Buy(Match.Rifle).CurrentWeapon.GetComponent<PlayerWeapon>();
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.size = new Vector3(40f, 40f, 1f);
            wall.transform.position = me.transform.position + Vector3.forward * 10.5f;
            me.transform.rotation = Quaternion.identity;
            EngineLoop.RunFrames(2);
            var fire = PlayerInputManager.instance.inputMobile.fire;

            fire.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            EngineLoop.RunFrames(1);

            Assert.Contains(Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None), l => l.enabled && l.gameObject.activeInHierarchy && l.positionCount >= 2);
            Assert.Contains(rifle.Weaponbarrel.GetComponentsInChildren<ParticleSystem>(), p => p.isPlaying);
            // The hole sticks to the wall's face.
            Assert.True(EngineLoop.RunUntil(() => wall.transform.childCount > 0, 1f));
            Transform hole = wall.transform.GetChild(0);
            Assert.Equal(gm.BulletImpactConcrete.name, hole.name);
            Assert.Equal(wall.transform.position.z - 0.5f, hole.position.z, 1);
            fire.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));
        }

        [Fact]
        public void TrainingRange_ShootingTheStartButtonCountsDownThenATargetStands()
        {
            Match.Join(_fixture, "TDM");
            PlayerStats me = Match.ChooseTeam(red: true);
            PlayerWeapon rifle = Match.Buy(Match.Rifle).CurrentWeapon.GetComponent<PlayerWeapon>();
            // The range's board (a canvas in the world) as the map scene holds it; its start button hangs in front of the player.
            TrainingMode range = SceneBuilder.Build(new[] { new[] { typeof(TrainingMode), typeof(Canvas) } })[0].GetComponent<TrainingMode>();
            range.SpawnCenter = me.transform.position + Vector3.forward * 15f;
            // As the prefab holds it: the mannequin's body collider, from its feet up.
            BoxCollider body = range.MannequinPrefab.AddComponent<BoxCollider>();
            body.center = Vector3.up;
            body.size = new Vector3(0.6f, 2f, 0.6f);
            Camera eye = me.GetComponent<PlayerMovementController>().PlayerCamera.GetComponent<Camera>();
            EngineLoop.RunFrames(2);
            range.StartStopButton.transform.position = rifle.Weaponbarrel.position + rifle.Weaponbarrel.forward * 6f;

            Match.HoldFire(1f / 30f);

            Assert.Equal("3", range.ScoreText.text);
            Transform dummy = null;
            Assert.True(EngineLoop.RunUntil(() => (dummy = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .FirstOrDefault(t => t.name == "DummyCharacter_Training" && t.gameObject.activeInHierarchy)) != null, 3f));

            // The shots that hit the standing target count the rifle's damage on the board.
            range.StartStopButton.transform.position += Vector3.up * 50f;
            me.transform.rotation = Quaternion.LookRotation(Vector3.Scale(dummy.position - eye.transform.position, new Vector3(1f, 0f, 1f)));
            EngineLoop.RunFrames(2);
            eye.transform.rotation = Quaternion.LookRotation(dummy.position - eye.transform.position);
            Match.HoldFire(0.3f);
            int damage = int.Parse(range.ScoreText.text.Split('|')[0].Replace("УРОН:", "").Trim());
            Assert.True(damage > 0 && damage % rifle.Damage == 0, range.ScoreText.text);
        }
    }
}
