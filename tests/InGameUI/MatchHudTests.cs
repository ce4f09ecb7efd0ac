using System.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Ui = TallaFen.TS.UI.InGameUI;

namespace TallaFen.Tests.InGameUI
{
    /// <summary>The in-match HUD jobs, in a room of the stand-in game server on the map scene.</summary>
    [Collection("Game")]
    public class MatchHudTests : Gameplay.MatchTestBase
    {
        private readonly GameFixture fixture;

        public MatchHudTests(GameFixture fixture, Xunit.Abstractions.ITestOutputHelper output) : base(fixture, output)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheMapLoadBringsTheInMatchUiAndTheMarkers()
        {
            // Only joined, not spawned, so the spawn menu is expected to still be open.
            InMatch.Join(fixture);

            // The in-match UI lives in its own scene, not in the map scene.
            Assert.Equal("InGameUICanvas", Ui.instance.gameObject.scene.name);
            // The markers scene finishes loading some frames after the join, so it is polled for
            // up to 2 s.
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetSceneByName("Markers").isLoaded, 2f));
            Assert.NotNull(WorldMarkersManager.FindInMarkersScene());
            Assert.True(Ui.instance.TDMSpawnMenu.activeSelf);
        }

        [Fact]
        public void PickingATeamOnTheSpawnMenuSpawnsThePlayerInIt()
        {
            InMatch.Join(fixture);
            // Spawn presses RedTeamButton, so red is expected both on the network player and on
            // the spawned body's stats.
            var stats = InMatch.Spawn();

            Assert.Equal(MultiplayerTeams.Team.red, MultiplayerNetwork.player.GetTeam());
            Assert.Equal(MultiplayerTeams.Team.red, stats.PlayerTeam);
            Assert.False(Ui.instance.TDMSpawnMenu.activeSelf);
            // A fresh spawn starts at full health; the damage test below counts down from this
            // 100.
            Assert.Equal(100, stats.PlayerHealth);
        }

        [Fact]
        public void WeaponHudShowsTheRifleInHandAndItsAmmoAndTheWheelsSwitchWeapons()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();
            Gameplay.Match.Buy(Gameplay.Match.HeGrenade);
            Gameplay.Match.Buy(Gameplay.Match.FlashGrenade);
            // The rifle is bought last, and the test takes the weapon in hand after this call to
            // be the rifle.
            var weapons = Gameplay.Match.Buy(Gameplay.Match.Rifle);
            var rifle = weapons.CurrentWeapon.GetComponent<TallaFen.TS.Player.PlayerWeapon>();
            EngineLoop.RunFrames(5);
            // Before any shot the HUD shows the full clip size as plain text.
            Assert.Equal($"{rifle.ClipSize}", Ui.instance.AmmoCountText.text);

            // Ammo is set directly on the weapon; the 20 frames give the HUD time to pick up the
            // change.
            rifle.Ammoleft = 3;
            EngineLoop.RunFrames(20);

            Assert.Equal("3", Ui.instance.AmmoCountText.text);
            // The container is expected to draw one image per round left: 3 rounds, 3 images.
            Assert.Equal(3, Ui.instance.AmmoContainer.GetComponentsInChildren<Image>().Length);

            // The wheels: held on the weapon icon (at the screen's origin) the wheel opens with the rifle's
            // ammo in the primary slot; a swipe right picks the knife. On the grenade icon beside it, left picks the flash.
            string InHand() => weapons.CurrentWeapon.GetComponent<TallaFen.TS.Player.PlayerWeapon>().WeaponName;
            Vector3 grenadeIcon = Ui.instance.CurrentGrenadeIcon.rectTransform.position;
            // A new virtual mouse is made the current one so that MoveTo, Press and Release drive
            // the wheel; the finally block removes it.
            Mouse mouse = Mouse.current = new Mouse();
            try
            {
                // Presses at one point, waits for the wheel, reads the ammo text of wheel slot 1
                // while the wheel is still up, then moves to the target and releases; it returns
                // that text so each caller can check what the wheel showed.
                string Swipe(Vector2 from, Vector2 to)
                {
                    mouse.MoveTo(from);
                    mouse.Press(mouse.leftButton);
                    Assert.True(EngineLoop.RunUntil(() => Ui.instance.ChangeWeaponRoll.activeSelf, 2f), "no wheel");
                    string shown = Ui.instance.weaponWheelSlots[1].weaponAmmo.text;
                    mouse.MoveTo(to);
                    EngineLoop.RunFrames(1);
                    mouse.Release(mouse.leftButton);
                    EngineLoop.RunFrames(2);
                    // Two frames after the release the wheel must already be closed.
                    Assert.False(Ui.instance.ChangeWeaponRoll.activeSelf);
                    return shown;
                }
                // The press on the icon fires no shot.
                Assert.Equal("3", Swipe(Vector2.zero, new Vector2(120f, 0f)));
                // The rifle still has 3 rounds, which proves the press on the icon did not shoot.
                Assert.Equal(3, rifle.Ammoleft);
                Assert.Equal("Knife", InHand());
                Assert.Equal("1", Swipe(grenadeIcon, grenadeIcon + new Vector3(-120f, 0f, 0f)));
                Assert.Equal("Flash Grenade", InHand());
                // With the flash in hand, up picks the HE grenade; the press throws no grenade.
                Swipe(grenadeIcon, grenadeIcon + new Vector3(0f, 120f, 0f));
                // The expected name comes from the game's weapon table at the HE grenade's index
                // rather than from a literal.
                Assert.Equal(GameManager.instance.AllGameWeapons[Gameplay.Match.HeGrenade].WeaponName, InHand());
                Assert.Empty(Object.FindObjectsByType<ThrownGrenade>(FindObjectsSortMode.None));
            }
            finally
            {
                // Cleared even when an assertion above fails.
                Mouse.current = null;
            }
        }

        [Fact]
        public void ChatButtonOfTheOnScreenControlsOpensTheMatchChat()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();

            // The button is looked up by its object name under the controls bridge, which
            // InMatch.Find locates even when it is inactive.
            InMatch.Find<ControlsSceneUIBridge>().transform.Find("openChatButton").GetComponent<Button>().onClick.Invoke();

            Assert.True(Ui.instance.IsChatInputOpen);
            // Opening the chat is expected to freeze the player's controls as well.
            Assert.True(TallaFen.TS.Controls.PlayerInputManager.instance.FreezePlayerControls);
        }

        [Fact]
        public void DamageLowersTheHudHealthAndTheCrosshairKeepsItsSavedColour()
        {
            // Saved before the join so that the crosshair built at spawn reads it; "#FF0000FF" is
            // opaque red, which is what Color.red is compared against below.
            CrosshairStylePreferences.Save(new CrosshairStyle { HexColor = "#FF0000FF" });
            InMatch.Join(fixture);
            var stats = InMatch.Spawn();
            EngineLoop.RunFrames(100); // spawn protection ends after 3 s

            // 30 damage from the 100 of a fresh spawn leaves 70.
            stats.ApplyPlayerDamage(30, "AK-47", 0, 1f, false, 0, "", 0);

            // The texts are joined with "|" and a "|" is added at each end, so "|70|" matches only
            // a whole text of "70", not for example "170" or "70%".
            Assert.Contains("|70|", "|" + InMatch.Texts(InMatch.Find<PlayerVitalsUI>()) + "|");
            // Inactive images are included, so the centre point is found even when it is hidden.
            Image center = InMatch.Find<PlayerCrosshairUI>().GetComponentsInChildren<Image>(true).First(i => i.name == "CenterPoint");
            Assert.Equal(Color.red, center.color);
        }

        [Fact]
        public void HitMarkerTintsForAHeadshotAndFadesOut()
        {
            InMatch.Join(fixture);

            // With the first flag set the test expects the headshot tint, and then the marker's
            // alpha to fall below 0.01 within 3 s.
            Ui.instance.DoHitMarker(true, false);
            Assert.Equal(new Color(1.0f, 0.78f, 0.18f, 1f), Ui.instance.Hitmarker.color);
            Assert.True(EngineLoop.RunUntil(() => Ui.instance.Hitmarker.color.a < 0.01f, 3f));
        }

        [Fact]
        public void DeathByAnotherPlayerShowsTheKillerAndCountsTheKill()
        {
            InMatch.Join(fixture);
            var stats = InMatch.Spawn();
            var killer = new Peer(fixture, "blue");
            // The media flag is set in the store only after the peer has joined, so the client has
            // to fetch it later.
            fixture.Store.GetUser(killer.User.Id).IsMedia = 1;
            EngineLoop.RunFrames(100);

            // 500 damage far exceeds the 100 health and kills at once; the killer's id is the
            // peer's user id, which the kill panel resolves to its nickname.
            stats.ApplyPlayerDamage(500, "AK-47", killer.User.Id, 1f, false, 0, "", 0);

            Assert.False(GameManager.instance.IsAlive);
            KillerPanelUI panel = InMatch.Find<KillerPanelUI>();
            GameObject mediaBadge = panel.transform.Find("mediaBadgeImage").gameObject;
            Assert.Contains(killer.User.Nickname, InMatch.Texts(panel));
            // The badge is still off right after the death, because the flag arrives only with the
            // later avatar lookup.
            Assert.False(mediaBadge.activeSelf);
            Assert.True(EngineLoop.RunUntil(() => mediaBadge.activeSelf, 20f), "is_media from get_avatar_map.php");
            // The kill report reaches the game server's store on its own thread.
            Assert.True(EngineLoop.RunUntil(() => fixture.Store.GetUser(killer.User.Id).Kills == 1, 20f), "kill not counted");
        }

        [Fact]
        public void KillfeedRowNamesKillerAndVictim()
        {
            InMatch.Join(fixture);

            // The killfeed is fed its names directly, with no peers or bodies in the room.
            GameManager.ShowKillfeedFromServer("Alpha", "Bravo", 0, 1, 2, true, false, null, 0, "AK-47", "k1");

            // Single fails if none or more than one row is active, so exactly one row is expected
            // for one kill.
            KillfeedEntry row = Ui.instance.GetComponentsInChildren<KillfeedEntry>(true).Single(e => e.gameObject.activeSelf);
            Assert.Contains("Alpha", InMatch.Texts(row));
            Assert.Contains("Bravo", InMatch.Texts(row));
        }

        [Fact]
        public void MatchChatGoesToEveryoneOrToTheTeam()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();
            // The peer is on the local player's team, so it should receive both the global line
            // and the team line.
            var mate = new Peer(fixture, "red");
            Ui ui = Ui.instance;

            // The team button is pressed only after the first send, so "hello all" goes out as
            // global chat and "rush B" as team chat.
            ui.OpenChatButton.onClick.Invoke();
            ui.ChatInputField.text = "hello all";
            ui.SendChatButton.onClick.Invoke();
            ui.ChatTeamButton.onClick.Invoke();
            ui.OpenChatButton.onClick.Invoke();
            ui.ChatInputField.text = "rush B";
            ui.SendChatButton.onClick.Invoke();

            Assert.Contains("hello all", string.Join("|", ui.GetGlobalChatHistoryLines()));
            mate.WaitFor("gn_rpc", m => (string)m["method"] == "AddChatMessage" && m["params"].ToString().Contains("hello all"));
            mate.WaitFor("gn_rpc", m => (string)m["method"] == "AddTeamChatMessageToTeam" && m["params"].ToString().Contains("rush B"));
            // The team line is expected in the local history too, which can take some frames,
            // hence the poll.
            Assert.True(EngineLoop.RunUntil(() => InMatch.Texts(ui.ChatHistoryContent).Contains("rush B"), 20f));
        }

        [Fact]
        public void HoldingTabShowsTheScoreboardWithTheRoomsPlayers()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();
            var other = new Peer(fixture, "blue");
            // A new virtual keyboard is made current for the Tab hold and removed in the finally
            // block.
            Keyboard.current = new Keyboard();
            try
            {
                Keyboard.current.Press(Key.Tab);
                EngineLoop.RunFrames(5);
                Assert.True(Ui.instance.TDMScoreBoard_Remake.activeSelf);
                // Both sides' containers are read, because the local player is red and the peer
                // blue; the phone test below finds the red local player in the T container.
                string board = InMatch.Texts(Ui.instance.TDMScoreBoard_T_Container) + InMatch.Texts(Ui.instance.TDMScoreBoard_CT_Container);
                Assert.Contains(MultiplayerNetwork.player.NickName, board);
                Assert.Contains(other.User.Nickname, board);
                Keyboard.current.Release(Key.Tab);
                EngineLoop.RunFrames(5);
                Assert.False(Ui.instance.TDMScoreBoard_Remake.activeSelf);
            }
            finally
            {
                Keyboard.current = null;
            }
        }

        [Fact]
        public void OnAPhoneHoldingTheScoreboardButtonShowsTheScoreboard()
        {
            InMatch.Join(fixture, phone: true);
            InMatch.Spawn();
            var button = TallaFen.TS.Controls.PlayerInputManager.instance.inputMobile.scoreboardButton;

            // Pointer down and up with a bare event stand in for a finger holding the on-screen
            // button.
            button.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            EngineLoop.RunFrames(5);
            Assert.True(Ui.instance.TDMScoreBoard_Remake.activeSelf);
            Assert.Contains(MultiplayerNetwork.player.NickName, InMatch.Texts(Ui.instance.TDMScoreBoard_T_Container));
            button.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));
            EngineLoop.RunFrames(5);
            Assert.False(Ui.instance.TDMScoreBoard_Remake.activeSelf);
        }

        [Fact]
        public void PauseButtonPausesAndReturnToGameResumes()
        {
            // On a phone (its back button) the pause also asks the ad stand-in for its banner, which never loads.
            var user = InMatch.Join(fixture, phone: true);
            InMatch.Spawn();
            // Two blue peers against the single red local player, so the blue list must hold two
            // rows.
            var blues = new[] { new Peer(fixture, "blue"), new Peer(fixture, "blue") };
            InMatch.PressPause();

            Assert.True(Ui.instance.Paused);
            Assert.True(InMatch.Find<PauseMenuPanelBindings>().SidebarRoot.activeSelf);
            // The current players: the local player under red, the two peers under blue.
            var list = InMatch.Find<PlayerListPanelController>();
            // Rows picks the rows whose grandparent object's name starts with the team name and
            // sorts their texts, so the order the rows were created in does not matter.
            string Rows(string team) => string.Join(",", list.GetComponentsInChildren<TeamPlayerItemView>()
                .Where(r => r.transform.parent.parent.name.StartsWith(team)).Select(InMatch.Texts).OrderBy(t => t));
            // Builds the expected row text "ID: id|nickname" in the same "|" form that
            // InMatch.Texts produces, for example "ID: 7|Qab" for user 7 named Qab.
            string Shown(params User[] users) => string.Join(",", users.Select(u => $"ID: {u.Id}|{u.Nickname}").OrderBy(t => t));
            // The peers' rows can appear later than the local one, so blue is polled; the failure
            // message shows the rows found.
            Assert.True(EngineLoop.RunUntil(() => Rows("Blue") == Shown(blues.Select(p => p.User).ToArray()), 2f), "blue: " + Rows("Blue"));
            Assert.Equal(Shown(user), Rows("Red"));
            InMatch.Find<PauseMenuPanelBindings>().ReturnToGameButton.onClick.Invoke();
            EngineLoop.RunFrames(30);
            Assert.False(Ui.instance.Paused);
        }

        [Fact]
        public void ChangeTeamOnThePauseMenuBringsBackTheSpawnMenuForTheOtherTeam()
        {
            InMatch.Join(fixture);
            InMatch.Spawn();
            var other = new Peer(fixture, "blue");
            // The pause bindings are found before the pause menu opens, which works because
            // InMatch.Find includes inactive objects.
            var pause = InMatch.Find<PauseMenuPanelBindings>();
            InMatch.PressPause();

            // Changing team is expected to close the pause menu, remove the spawned body (no
            // TagObject) and reopen the spawn menu.
            pause.ChangeTeamButton.onClick.Invoke();

            Assert.False(Ui.instance.Paused);
            Assert.True(Ui.instance.TDMSpawnMenu.activeSelf);
            Assert.Null(MultiplayerNetwork.player.TagObject);
            // The spawn menu's lists show each team's players on their cards.
            Assert.Contains(other.User.Nickname, InMatch.Texts(Ui.instance.ContainerBlueTeamSpawn));
            InMatch.Button(Ui.instance.TDMSpawnMenu, "BlueTeamButton").onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => GameManager.instance.IsAlive, 5f), "not spawned");
            Assert.Equal(MultiplayerTeams.Team.blue, MultiplayerNetwork.player.GetTeam());
        }

        [Fact]
        public void TheAutoButtonJoinsTheSmallerTeam()
        {
            InMatch.Join(fixture);
            // With one red peer and the local player not yet on a team, red has 1 and blue 0, so
            // auto-assign should pick blue.
            new Peer(fixture, "red");
            Assert.True(EngineLoop.RunUntil(() => GameManager.instance.CanSpawn, 5f), "spawning not open");

            InMatch.Button(Ui.instance.TDMSpawnMenu, "AutoAssignButton").onClick.Invoke();

            Assert.True(EngineLoop.RunUntil(() => GameManager.instance.IsAlive, 5f), "not spawned");
            Assert.Equal(MultiplayerTeams.Team.blue, MultiplayerNetwork.player.GetTeam());
        }

        [Fact]
        public void TheAutoButtonJoinsRedWhenTheTeamsAreEven()
        {
            InMatch.Join(fixture);
            // One red and one blue peer make the teams even at 1 to 1, and the tie is expected to
            // go to red.
            new Peer(fixture, "red");
            new Peer(fixture, "blue");
            Assert.True(EngineLoop.RunUntil(() => GameManager.instance.CanSpawn, 5f), "spawning not open");

            InMatch.Button(Ui.instance.TDMSpawnMenu, "AutoAssignButton").onClick.Invoke();

            Assert.True(EngineLoop.RunUntil(() => GameManager.instance.IsAlive, 5f), "not spawned");
            Assert.Equal(MultiplayerTeams.Team.red, MultiplayerNetwork.player.GetTeam());
        }

        [Fact]
        public void TheDeathmatchSpawnMenusButtonSpawnsWithoutATeam()
        {
            // Passing "DM" as the game type opens the deathmatch spawn menu instead of the team
            // one.
            InMatch.Join(fixture, 0, "DM");
            Assert.True(EngineLoop.RunUntil(() => Ui.instance.DMSpawnMenu.activeSelf, 5f), "no deathmatch spawn menu");

            InMatch.Button(Ui.instance.DMSpawnMenu, "SpawnButton").onClick.Invoke();

            Assert.True(EngineLoop.RunUntil(() => GameManager.instance.IsAlive, 5f), "not spawned");
            // A deathmatch spawn leaves the player with no team.
            Assert.Equal(MultiplayerTeams.Team.none, GameManager.instance.CurrentTeam);
        }

        [Fact]
        public void LeavingTheMatchLeavesTheRoomAndReturnsToLoading()
        {
            var user = InMatch.Join(fixture);
            // The peer stays in the room to observe the local player leaving.
            var other = new Peer(fixture, "blue");
            InMatch.PressPause();

            InMatch.Button(InMatch.Find<PauseMenuPanelBindings>().MainPanel, "LeaveButton").onClick.Invoke();

            // The return to the loading scene is polled, then the room must be left and the peer
            // told so.
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "Loading", 5f));
            Assert.False(MultiplayerNetwork.inRoom);
            other.WaitFor("gn_player_left");
        }
    }
}
