using System.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    [Collection("Game")]
    public class MatchJobTests : MatchTestBase
    {
        public MatchJobTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
        }

        [Fact]
        public void CreateServer_CreatesTheRoomOfThePickedModeAndMapAndLoadsTheMapWithItsMode()
        {
            GameManager gm = Match.Join(_fixture, "TDM");

            Assert.Equal(("TDM", "Sand Yards"), ((string)MultiplayerNetwork.room.CustomProperties["gm"], (string)MultiplayerNetwork.room.CustomProperties["map"]));
            Assert.True(MultiplayerNetwork.isMasterClient);
            Transform holder = gm.transform.Find("GameTypeHolder");
            Assert.True(holder.GetComponent<TDM>().enabled);
            Assert.False(holder.GetComponent<GG>().enabled);
            Assert.False(holder.GetComponent<BombModeGameLogic>().enabled);
        }

        [Fact]
        public void ChooseTeam_SpawnsThePlayerInItsTeamsSpawnZoneWithTheKnife()
        {
            GameManager gm = Match.Join(_fixture, "TDM");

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
            Keyboard.current = new Keyboard();
            try
            {
                for (int i = 0; i < 30; i++)
                {
                    Keyboard.current.Press(Key.W);
                    EngineLoop.RunFrames(1);
                }
                Assert.True(Vector3.Distance(me.position, start) > 3f, "walked " + Vector3.Distance(me.position, start));
                Keyboard.current.Press(Key.Space);
                EngineLoop.RunFrames(6);
                Assert.True(me.position.y > start.y + 0.5f, "rose " + (me.position.y - start.y));
            }
            finally
            {
                Keyboard.current = null;
            }
            EngineLoop.RunFrames(60);
            Assert.Equal(start.y, me.position.y, 1);

            // Dragging on the on-screen look field turns the body.
            float yaw = me.eulerAngles.y;
            PlayerInputManager input = PlayerInputManager.instance;
            input.testMobileUI = true;
            FixedTouchField look = input.inputMobile.rotate;
            look.OnPointerDown(new PointerEventData(null) { pointerId = 3, position = new Vector2(1200f, 600f) });
            for (int i = 1; i <= 10; i++)
            {
                look.OnDrag(new PointerEventData(null) { pointerId = 3, position = new Vector2(1200f + 30f * i, 600f) });
                EngineLoop.RunFrames(1);
            }
            Assert.InRange(Mathf.DeltaAngle(yaw, me.eulerAngles.y), 5f, 180f);
        }

        [Fact]
        public void Fire_TheBoughtRifleKillsAnEnemyBotAndTheKillfeedShowsIt()
        {
            Match.Join(_fixture, "TDM", bots: 1);
            PlayerStats me = Match.ChooseTeam(red: Match.Bot().PlayerTeam != MultiplayerTeams.Team.red);
            Match.Buy(Match.Rifle);
            PlayerStats bot = Match.TargetInFront(4f);
            Assert.NotEqual(me.PlayerTeam, bot.PlayerTeam);

            Match.HoldFire(1.5f);

            Assert.False(bot.isAlive);
            Assert.Equal(0, bot.PlayerHealth);
            Assert.InRange(me.Hits, 4, 5);
            Assert.True(EngineLoop.RunUntil(() => Object.FindObjectsByType<KillfeedEntry>(FindObjectsSortMode.None)
                .Any(k => k.VictimNicknameText.text.Contains(bot.name)), 3f));
            Assert.Equal(1, _fixture.Store.Users.Values.Single(u => u.Nickname == MultiplayerNetwork.player.NickName).Kills);
        }

        [Fact]
        public void Reload_ATapOnTheHudsWeaponIconRefillsAPartEmptyClip()
        {
            Match.Join(_fixture, "TDM");
            Match.ChooseTeam(red: true);
            PlayerWeaponManager wm = Match.Buy(Match.Rifle);
            PlayerWeapon rifle = wm.CurrentWeapon.GetComponent<PlayerWeapon>();
            Match.HoldFire(0.5f);
            Assert.InRange(rifle.Ammoleft, 1, 29);

            // A click on the HUD's weapon icon (at the screen's origin), let go before the weapon wheel opens.
            Mouse mouse = Mouse.current = new Mouse();
            try
            {
                mouse.MoveTo(Vector2.zero);
                mouse.Press(mouse.leftButton);
                EngineLoop.RunFrames(2);
                mouse.Press(mouse.leftButton, false);
                EngineLoop.RunFrames(2);
            }
            finally
            {
                Mouse.current = null;
            }

            Assert.True(rifle.isReloading);
            Assert.True(EngineLoop.RunUntil(() => !rifle.isReloading, 3f));
            Assert.Equal(30, rifle.Ammoleft);
        }

        [Fact]
        public void HeGrenade_ThrownAtAnEnemyHurtsIt()
        {
            Match.Join(_fixture, "TDM", bots: 1);
            PlayerStats me = Match.ChooseTeam(red: Match.Bot().PlayerTeam != MultiplayerTeams.Team.red);
            Match.Buy(Match.HeGrenade);
            PlayerStats bot = Match.TargetInFront(3f);

            Match.HoldFire(0.1f);

            Assert.True(EngineLoop.RunUntil(() => bot.PlayerHealth < 100, 4f), "bot health " + bot.PlayerHealth);
            Assert.True(me.isAlive);
        }

        [Fact]
        public void Leave_ThePauseMenusLeaveTakesThePlayerOutOfTheRoomBackToTheMenu()
        {
            Match.Join(_fixture, "TDM");
            Match.ChooseTeam(red: true);
            // The pause button of the on-screen controls opens the pause menu.
            PlayerInputManager.instance.testMobileUI = true;
            FixedButton pause = PlayerInputManager.instance.inputMobile.pause;
            pause.OnPointerDown(new PointerEventData(null));
            EngineLoop.RunFrames(2);
            pause.OnPointerUp(new PointerEventData(null));
            PauseMenuPanelBindings menu = Object.FindAnyObjectByType<PauseMenuPanelBindings>();
            Assert.True(EngineLoop.RunUntil(() => menu.MainPanel.activeInHierarchy, 2f), "pause menu not shown");

            menu.MainPanel.transform.Find("LeaveButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

            Assert.True(EngineLoop.RunUntil(() => !MultiplayerNetwork.inRoom && SceneManager.GetActiveScene().name == "MainMenu"
                && Menu.Instance != null && Menu.Instance.playButton.gameObject.activeInHierarchy, 10f), SceneManager.GetActiveScene().name);
        }
    }
}
