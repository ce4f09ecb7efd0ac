// The main menu's shell: panel navigation from the sidebar and the back key, the ping label and
// the total play time that the menu keeps on the server.
using TallaFen.StandIn.Servers;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    /// <summary>
    /// xUnit runs every test class in the "Game" collection one at a time, all sharing one
    /// GameFixture, so these tests never touch the fixture's servers in parallel.
    /// </summary>
    [Collection("Game")]
    public class MenuShellTests
    {
        private readonly GameFixture fixture;

        public MenuShellTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance for each test, so each test starts from a reset fixture
            // before it signs in.
            fixture.Reset();
        }

        [Fact]
        public void SidebarOpensPanelsAndBackGoesHomeTabByTab()
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out _);
            var sidebar = Object.FindFirstObjectByType<MenuSidebarBindings>();
            // Signing in must leave the main panel showing; the later back presses are checked
            // against this start.
            Assert.Same(menu.mainPanel, menu.CurrentPanel);

            sidebar.FriendsControllerButton.onClick.Invoke();
            // Waiting until IsUiAnimating is false lets the panel's transition finish before the
            // next button press.
            MenuClient.Until(() => menu.CurrentPanel == menu.friendsTabController && !menu.IsUiAnimating, "friends panel not opened");
            Assert.True(menu.friendsController.activeSelf);
            Assert.False(menu.mainPanel.activeSelf);

            sidebar.SettingsControllerButton.onClick.Invoke();
            MenuClient.Until(() => menu.CurrentPanel == menu.settingsController && !menu.IsUiAnimating, "settings not opened");
            menu.audioSettingsTabButton.onClick.Invoke();
            MenuClient.Until(() => menu.audioSettingsPanel.activeSelf && !menu.IsUiAnimating, "audio tab not shown");

            // A new virtual keyboard is made the current one so that Press reaches whatever reads
            // Keyboard.current; the finally block clears it so later tests don't inherit the
            // device.
            var keyboard = Keyboard.current = new Keyboard();
            try
            {
                keyboard.Press(Key.Escape);
                // One Escape from the audio tab must return to the first settings tab and stay
                // inside settings, not leave for home.
                MenuClient.Until(() => menu.gameSettingsPanel.activeSelf && !menu.IsUiAnimating, "back did not return to the first tab");
                Assert.Same(menu.settingsController, menu.CurrentPanel);
                keyboard.Release(Key.Escape);
                // Releasing the key and running a frame makes the next Press a new key-down
                // instead of a key still held.
                EngineLoop.RunFrames(1);
                keyboard.Press(Key.Escape);
                MenuClient.Until(() => menu.CurrentPanel == menu.mainPanel && menu.mainPanel.activeSelf && !menu.IsUiAnimating, "back did not go home");
                Assert.False(menu.settingsController.activeSelf);
            }
            finally
            {
                Keyboard.current = null;
            }
        }

        [Fact]
        public void PingLabelAndPlayTimeFollowTheServer()
        {
            User user = MenuClient.NewUser(fixture);
            // A stored total of 7200 seconds is set before sign-in, so the menu loads it as the
            // starting value.
            user.GameTimeSeconds = 7200;
            MenuUi menu = MenuClient.SignedIn(fixture, user);
            MenuClient.Until(() => menu.pingText.text.StartsWith("Россия: <color="), "no ping shown");
            Assert.Matches(@">\d+ms</color>$", menu.pingText.text);

            // The menu adds this session's time to the loaded total and sends it every minute (of game time: 200 frames, which a loaded machine runs in up to a minute).
            Assert.True(EngineLoop.RunUntil(() => user.GameTimeSeconds > 7200, 60f, 0.3f), "play time not sent");
            // The range accepts 50 to 100 seconds added to 7200; a total sent without the loaded
            // 7200 fails the lower bound.
            Assert.InRange(user.GameTimeSeconds, 7250, 7300);
        }
    }
}
