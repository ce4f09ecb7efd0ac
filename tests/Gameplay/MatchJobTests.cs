/*
 * Runs the game's match features end to end, one scenario per test. Each test first joins a room
 * through the Match helpers, which return the GameManager, and usually picks a team. It then
 * drives the player with virtual Keyboard and Mouse devices or with pointer events on the phone's
 * on-screen controls. EngineLoop advances the engine frame by frame, and the test asserts on
 * player state, the HUD, the room's properties and the fixture's stored stats. Tests that install
 * a device as Keyboard.current or Mouse.current clear it in a finally block, so the device does
 * not outlive the test.
 */
using System.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    /// <summary>
    /// xUnit runs test classes that share a collection one at a time, not in parallel. This matters
    /// because these tests change static state such as MultiplayerNetwork, Keyboard.current and
    /// Mouse.current.
    /// </summary>
    [Collection("Game")]
    public class MatchJobTests : MatchTestBase
    {
        /// <summary>
        /// The base class keeps the fixture as _fixture, which later tests read for the stored user
        /// stats.
        /// </summary>
        public MatchJobTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
        }

        [Fact]
        public void CreateServer_CreatesTheRoomOfThePickedModeAndMapAndLoadsTheMapWithItsMode()
        {
            GameManager gm = Match.Join(_fixture, "TDM");

            // Both room properties are compared as one tuple, so a failure reports the mode and
            // the map together.
            Assert.Equal(("TDM", "Sand Yards"), ((string)MultiplayerNetwork.room.CustomProperties["gm"], (string)MultiplayerNetwork.room.CustomProperties["map"]));
            Assert.True(MultiplayerNetwork.isMasterClient);
            // The mode components share the GameTypeHolder object, and only the picked mode's
            // component may be enabled.
            Transform holder = gm.transform.Find("GameTypeHolder");
            Assert.True(holder.GetComponent<TDM>().enabled);
            Assert.False(holder.GetComponent<GG>().enabled);
            Assert.False(holder.GetComponent<BombModeGameLogic>().enabled);
        }

        [Fact]
        public void ChooseTeam_SpawnsThePlayerInItsTeamsSpawnZoneWithTheKnife()
        {
            GameManager gm = Match.Join(_fixture, "TDM");

            // red: false picks the blue team, which the next two asserts check on the PlayerStats
            // and on the network player.
            PlayerStats me = Match.ChooseTeam(red: false);

            Assert.NotNull(me);
            Assert.Equal(MultiplayerTeams.Team.blue, me.PlayerTeam);
            Assert.Equal(MultiplayerTeams.Team.blue, MultiplayerNetwork.player.GetTeam());
            Assert.True(me.isAlive && gm.IsAlive);
            Assert.True(BmMapZoneRegistry.IsWorldPointInTeamSpawnZone(me.transform.position, "blue"), "at " + me.transform.position);
            PlayerWeaponManager wm = me.GetComponent<PlayerWeaponManager>();
            Assert.Equal(Match.Knife, wm.CurrentWeapon.GetComponent<PlayerWeapon>().WeaponID);
        }

        [Fact]
        public void MoveLookJump_WalksTurnsAndJumpsTheLocalPlayer()
        {
            Match.Join(_fixture, "TDM");
            Transform me = Match.ChooseTeam(red: true).transform;
            Vector3 start = me.position;
            // The new devices become the current input devices; the finally block sets them back
            // to null even when an assert fails.
            Keyboard keyboard = Keyboard.current = new Keyboard();
            Mouse mouse = Mouse.current = new Mouse();
            try
            {
                keyboard.Press(Key.W);
                // Holding W for 30 frames must carry the player more than 3 m.
                EngineLoop.RunFrames(30);
                keyboard.Release(Key.W);
                Assert.True(Vector3.Distance(me.position, start) > 3f, "walked " + Vector3.Distance(me.position, start));
                // A single frame of Space starts the jump, and five more frames must lift the
                // player over 0.5 m.
                keyboard.Press(Key.Space);
                EngineLoop.RunFrames(1);
                keyboard.Release(Key.Space);
                EngineLoop.RunFrames(5);
                Assert.True(me.position.y > start.y + 0.5f, "rose " + (me.position.y - start.y));

                // Moving the mouse 200 px to the right turns the body right in that frame, and no further.
                float yaw = me.eulerAngles.y;
                mouse.MoveTo(mouse.position.ReadValue() + new Vector2(200f, 0f));
                EngineLoop.RunFrames(1);
                // Mathf.DeltaAngle returns the signed shortest difference, so crossing 360 does
                // not break the check; for example, yaw 350 to 10 gives 20.
                float turned = Mathf.DeltaAngle(yaw, me.eulerAngles.y);
                // The mouse does not move during these five frames, so the yaw must stay where it
                // was, to one decimal. The turn follows the mouse's movement, not its position.
                EngineLoop.RunFrames(5);
                Assert.InRange(turned, 5f, 180f);
                Assert.Equal(turned, Mathf.DeltaAngle(yaw, me.eulerAngles.y), 1);
            }
            finally
            {
                Keyboard.current = null;
                Mouse.current = null;
            }
            // The player lands again once the devices are released; the y check is to one decimal
            // place.
            EngineLoop.RunFrames(60);
            Assert.Equal(start.y, me.position.y, 1);
        }

        [Fact]
        public void OnAPhone_TheJoystickWalksTheJumpButtonJumpsAndTheLookFieldTurns()
        {
            Match.Join(_fixture, "TDM", phone: true);
            Transform me = Match.ChooseTeam(red: true).transform;
            Vector3 start = me.position;
            // The phone layout's controls are reached through the input manager's inputMobile.
            InputMobile controls = PlayerInputManager.instance.inputMobile;

            Joystick stick = Match.PushStick(Vector2.up);
            EngineLoop.RunFrames(30);
            // The joystick, jump button and look field each use their own pointerId (1, 2, 3), as
            // separate fingers would.
            stick.OnPointerUp(new PointerEventData(null) { pointerId = 1 });
            Assert.True(Vector3.Distance(me.position, start) > 3f, "walked " + Vector3.Distance(me.position, start));
            controls.jump.OnPointerDown(new PointerEventData(null) { pointerId = 2 });
            EngineLoop.RunFrames(1);
            controls.jump.OnPointerUp(new PointerEventData(null) { pointerId = 2 });
            EngineLoop.RunFrames(5);
            Assert.True(me.position.y > start.y + 0.5f, "rose " + (me.position.y - start.y));

            float yaw = me.eulerAngles.y;
            FixedTouchField look = controls.rotate;
            look.OnPointerDown(new PointerEventData(null) { pointerId = 3, position = new Vector2(1200f, 600f) });
            // Ten drags of 30 px each move the finger 300 px to the right, one frame apart, so
            // each drag is read in its own frame.
            for (int i = 1; i <= 10; i++)
            {
                look.OnDrag(new PointerEventData(null) { pointerId = 3, position = new Vector2(1200f + 30f * i, 600f) });
                EngineLoop.RunFrames(1);
            }
            look.OnPointerUp(new PointerEventData(null) { pointerId = 3 });
            Assert.InRange(Mathf.DeltaAngle(yaw, me.eulerAngles.y), 5f, 180f);
        }

        [Fact]
        public void Fire_TurnedToTheBotWithTheMouseAndAimingTheRifleKillsItAndTheKillfeedShowsIt()
        {
            Match.Join(_fixture, "TDM", bots: 1);
            // The player takes the bot's opposite team: for a red bot red is false, so the player
            // is blue.
            PlayerStats me = Match.ChooseTeam(red: Match.Bot().PlayerTeam != MultiplayerTeams.Team.red);
            Match.Buy(Match.Rifle);
            PlayerStats bot = Match.TargetInFront(18f);
            Assert.NotEqual(me.PlayerTeam, bot.PlayerTeam);
            Mouse mouse = Mouse.current = new Mouse();
            Vector2 centre = mouse.position.ReadValue();
            try
            {
                // The player looks away to the left and turns back to the bot.
                float yaw = me.transform.eulerAngles.y;
                // A 200 px move left must turn the player left, which gives a negative delta
                // between -180 and -5.
                mouse.MoveTo(centre - new Vector2(200f, 0f));
                EngineLoop.RunFrames(1);
                Assert.InRange(Mathf.DeltaAngle(yaw, me.transform.eulerAngles.y), -180f, -5f);
                mouse.MoveTo(centre);
                EngineLoop.RunFrames(1);
                // Moving back to the centre returns the yaw to its start, so the player faces the
                // bot again.
                Assert.Equal(0f, Mathf.DeltaAngle(yaw, me.transform.eulerAngles.y), 1);

                // Each right click toggles aiming once, however long it is held.
                bool Click(ButtonControl button, int frames)
                {
                    mouse.Press(button);
                    EngineLoop.RunFrames(frames);
                    mouse.Release(button);
                    EngineLoop.RunFrames(1);
                    return PlayerInputManager.instance.Aim;
                }
                // Holds of 5, 1 and 3 frames give on, off, on, so the toggle ignores how long the
                // button is held.
                Assert.True(Click(mouse.rightButton, 5));
                Assert.False(Click(mouse.rightButton, 1));
                Assert.True(Click(mouse.rightButton, 3));
                // Before a shot neither marker shows on the crosshair.
                TallaFen.TS.UI.InGameUI hud = TallaFen.TS.UI.InGameUI.instance;
                Assert.Equal(0f, hud.Hitmarker.color.a);
                Assert.Equal(0f, hud.HitmarkerKill.color.a);

                // At 18 m he fires single shots, letting the recoil settle between them.
                for (int i = 0; i < 12 && bot.isAlive; i++)
                {
                    Click(mouse.leftButton, 1);
                    EngineLoop.RunFrames(10);
                }
                // The killing shot's hit marker shows white (earlier hits' fades also write its alpha), then fades out.
                Color shown = hud.Hitmarker.color;
                // Only the RGB is compared, because the alpha is already fading.
                Assert.Equal(Color.white, new Color(shown.r, shown.g, shown.b));
                Assert.InRange(shown.a, 0.01f, 1f);
                // RunUntil returns whether the condition held within the given seconds, here 3.
                Assert.True(EngineLoop.RunUntil(() => hud.Hitmarker.color.a < 0.01f, 3f));
            }
            finally
            {
                Mouse.current = null;
            }

            // These checks run after the finally block, so the mouse is already cleared.
            Assert.False(bot.isAlive);
            Assert.Equal(0, bot.PlayerHealth);
            // Polls every killfeed entry until one names the bot as its victim, for up to 20 s.
            Assert.True(EngineLoop.RunUntil(() => Object.FindObjectsByType<KillfeedEntry>(FindObjectsSortMode.None)
                .Any(k => k.VictimNicknameText.text.Contains(bot.name)), 20f));
            // The game server counts the kill that the client reports into the stored stats.
            Assert.True(EngineLoop.RunUntil(() => _fixture.Store.Users.Values.Single(u => u.Nickname == MultiplayerNetwork.player.NickName).Kills == 1, 20f), "kill not saved");
        }

        [Fact]
        public void Reload_ATapOnTheHudsWeaponIconRefillsAPartEmptyClip()
        {
            Match.Join(_fixture, "TDM");
            Match.ChooseTeam(red: true);
            PlayerWeaponManager wm = Match.Buy(Match.Rifle);
            PlayerWeapon rifle = wm.CurrentWeapon.GetComponent<PlayerWeapon>();
            Match.HoldFire(0.5f);
            int left = rifle.Ammoleft;
            Assert.InRange(left, 1, 29);

            // A click on the HUD's weapon icon (at the screen's origin), let go before the weapon wheel opens.
            Mouse mouse = Mouse.current = new Mouse();
            try
            {
                mouse.MoveTo(Vector2.zero);
                mouse.Press(mouse.leftButton);
                // The button is held only two frames, which is short enough that the weapon wheel
                // does not open.
                EngineLoop.RunFrames(2);
                mouse.Release(mouse.leftButton);
                EngineLoop.RunFrames(2);
            }
            finally
            {
                Mouse.current = null;
            }

            // The click reloads and fires no shot.
            Assert.Equal(left, rifle.Ammoleft);
            Assert.True(rifle.isReloading);
            Assert.True(EngineLoop.RunUntil(() => !rifle.isReloading, 20f));
            Assert.Equal(30, rifle.Ammoleft);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Grenades_AThrownHeLandsAheadAndHurtsTheBotThereAndAFlashBlindsThePlayerWhoLooksAtIt(bool phone)
        {
            // Thrown with the mouse's left button on a desktop, with the on-screen fire button on a phone.
            Match.Join(_fixture, "TDM", bots: 1, phone: phone);
            PlayerStats me = Match.ChooseTeam(red: Match.Bot().PlayerTeam != MultiplayerTeams.Team.red);
            Match.Buy(Match.HeGrenade);
            // A held throw flies about 16 m: the bot stands there, out of the 7 m blast of a grenade at the hand.
            PlayerStats bot = Match.TargetInFront(16f);
            Transform eye = me.transform;

            Match.HoldFire(0.3f);
            // Assumes this is the only ThrownGrenade in the scene.
            ThrownGrenade he = Object.FindAnyObjectByType<ThrownGrenade>();
            // The grenade must come fully to rest (zero velocity) before its landing point is
            // checked; 0 to 0.2 is ground height.
            Assert.True(EngineLoop.RunUntil(() => he.GetComponent<Rigidbody>().linearVelocity == Vector3.zero, 20f), "in the air at " + he.transform.position);
            Assert.InRange(he.transform.position.y, 0f, 0.2f);
            // The dot product with eye.forward gives the distance along the view direction, which
            // must be 12 to 20 around the 16 m target.
            Assert.InRange(Vector3.Dot(he.transform.position - eye.position, eye.forward), 12f, 20f);
            Assert.True(EngineLoop.RunUntil(() => bot.PlayerHealth < 100, 20f), "bot health " + bot.PlayerHealth);
            // The thrower must be out of the blast, so his health stays full.
            Assert.Equal(100, me.PlayerHealth);

            // A flash lobbed a few metres ahead goes off in front of the player's eyes.
            Match.Buy(Match.FlashGrenade);
            RawImage blind = TallaFen.TS.UI.InGameUI.instance.FlashBlindBlendImage;
            // A 0.1 s hold lobs the flash short, 2 to 5 m ahead, where the player is looking at
            // it.
            Match.HoldFire(0.1f);
            ThrownGrenade flash = Object.FindAnyObjectByType<ThrownGrenade>();
            Assert.True(EngineLoop.RunUntil(() => flash.GetComponent<Rigidbody>().linearVelocity == Vector3.zero, 20f), "in the air at " + flash.transform.position);
            Assert.InRange(flash.transform.position.y, 0f, 0.2f);
            Assert.InRange(Vector3.Dot(flash.transform.position - eye.position, eye.forward), 2f, 5f);
            // Blinding shows as the alpha of the HUD's flash overlay going above 0.8.
            Assert.True(EngineLoop.RunUntil(() => blind.color.a > 0.8f, 20f), "alpha " + blind.color.a);
            Assert.Equal(100, me.PlayerHealth);
        }

        [Fact]
        public void Leave_OnAPhoneThePauseButtonsMenuLeaveTakesThePlayerOutOfTheRoomBackToTheMenu()
        {
            Match.Join(_fixture, "TDM", phone: true);
            Match.ChooseTeam(red: true);
            // The pause button of a phone's on-screen controls opens the pause menu.
            FixedButton pause = PlayerInputManager.instance.inputMobile.pause;
            // The two frames between press and release give the button time to register as held.
            pause.OnPointerDown(new PointerEventData(null));
            EngineLoop.RunFrames(2);
            pause.OnPointerUp(new PointerEventData(null));
            PauseMenuPanelBindings menu = Object.FindAnyObjectByType<PauseMenuPanelBindings>();
            Assert.True(EngineLoop.RunUntil(() => menu.MainPanel.activeInHierarchy, 20f), "pause menu not shown");

            // The leave button is found by name under the pause panel, and its onClick is invoked
            // directly.
            menu.MainPanel.transform.Find("LeaveButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

            // Leaving counts only when the room is left, MainMenu is the active scene and the
            // menu's play button shows. On failure the message names the active scene.
            Assert.True(EngineLoop.RunUntil(() => !MultiplayerNetwork.inRoom && SceneManager.GetActiveScene().name == "MainMenu"
                && Menu.Instance != null && Menu.Instance.playButton.gameObject.activeInHierarchy, 20f), SceneManager.GetActiveScene().name);
        }
    }
}
