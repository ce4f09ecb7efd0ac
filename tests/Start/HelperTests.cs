// Localisation, the device log, the profiler overlay and the small helpers that scenes wire.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.Tests.Multiplayer;
using TallaFen.TS.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.Start
{
    /// <summary>
    /// Drives the launched client through key presses, clicks and server messages, then checks what
    /// it shows or writes. The cases cover a language choice that takes effect only after a
    /// relaunch, the device log file, the profiler overlay text, Escape closing stacked dialogs,
    /// the ID link copying to the clipboard, and the loading screen's tip and image. Every case
    /// shares the fixture of the "Game" collection and resets the client in the constructor. So
    /// each one starts with no session, no deep link and an empty clipboard.
    /// </summary>
    [Collection("Game")]
    public class HelperTests
    {
        private readonly GameFixture fixture;

        public HelperTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance for each test case, so this runs before every case.
            // Without it, a session or clipboard left by the last case would change where the
            // launch lands.
            Client.Reset(fixture);
        }

        /// <summary>
        /// Installs a fresh keyboard, presses the key and pumps the engine loop for up to two
        /// seconds until the condition holds. The finally block clears the keyboard even when the
        /// assertion throws, so no later test sees a key still held.
        /// </summary>
        private static void Press(Key key, System.Func<bool> until)
        {
            Keyboard.current = new Keyboard();
            try
            {
                Keyboard.current.Press(key);
                Assert.True(EngineLoop.RunUntil(until, 2f));
            }
            finally
            {
                Keyboard.current = null;
            }
        }

        /// <summary>
        /// The settings panel's language row; its label tells which language the running client
        /// uses.
        /// </summary>
        private static Transform LanguageRow() => Menu.Instance.gameSettingsPanel.transform.Find("LanguageSetting");

        [Fact]
        public void ChosenLanguageAppliesAfterTheRestart()
        {
            Client.LaunchInMenu(fixture, Client.NewUser(fixture));
            Object.FindFirstObjectByType<MenuSidebarBindings>().SettingsControllerButton.onClick.Invoke();
            // Setting isOn raises the toggle's onValueChanged, which is what the scene wires. The
            // notice header is still in the language of the running session.
            LanguageRow().GetComponentInChildren<Toggle>(true).isOn = true;
            Assert.Equal("Смена языка", Client.Notice);
            // The notice's first button requests a quit. The next Launch keeps files and prefs, so
            // the choice can survive the restart.
            Client.ClickNotice(0);
            Assert.True(EngineLoop.QuitRequested);

            Client.Launch();
            Assert.True(Client.InMenu());
            Assert.Equal("Language", LanguageRow().Find("Label").GetComponent<Text>().text);
        }

        [Fact]
        public void StartWritesTheDeviceLogWithoutGameplayNoise()
        {
            Assert.True(Client.SignInShown(Client.Launch()));
            // Written after the launch: the tagged line must be filtered out of the file, and the
            // untagged one must be written exactly once.
            Debug.Log("[TDM] noise");
            Debug.Log("[Helper] written once");
            string log = File.ReadAllText(Path.Combine(Application.persistentDataPath, "game_log.txt"));
            Assert.Contains("[LOG]   [Session]", log);
            Assert.DoesNotContain("[TDM] noise", log);
            // The log is split into lines, and exactly one line must end with the level prefix and
            // the message. A duplicate write and a different prefix both fail.
            Assert.Single(log.Split('\n'), line => line.EndsWith("[LOG]   [Helper] written once"));
        }

        [Fact]
        public void ProfilerOverlayShowsTheFrameRateAndPCyclesItsModes()
        {
            Client.Launch();
            // The overlay's instance and text appear only after some frames, so the test waits
            // until the text holds the frame-rate field.
            Assert.True(EngineLoop.RunUntil(() => ResourceProfiler.instance != null && ResourceProfiler.instance.profilerText.text.Contains("FPS:"), 20f));
            Assert.StartsWith("<b>═══ PROFILER", ResourceProfiler.instance.profilerText.text);
            // Key.A plus the distance from KeyCode.A to KeyCode.P maps the letter across the two
            // enums, since both list the letters in order. P is 15 letters after A, so this is
            // Key.P, which switches the overlay to its extended header.
            Press(Key.A + (KeyCode.P - KeyCode.A), () => ResourceProfiler.instance.profilerText.text.StartsWith("<b>═══ EXTENDED PROFILER"));
        }

        [Fact]
        public void EscapeClosesTheUpperDialogOverTheMainPanelFirst()
        {
            var user = Client.NewUser(fixture);
            Client.LaunchInMenu(fixture, user);
            Menu menu = Menu.Instance;
            // Opening the lobby-type dialog first puts a dialog under the invite dialog that
            // arrives next.
            menu.createLobbyButton.onClick.Invoke();
            Assert.True(menu.lobbyTypeSelectDialog.activeSelf);
            // A second user connects as a social peer and sends a private-lobby invite. The invite
            // dialog then opens on top by server push, not by a click.
            Peer inviter = Peer.Social(fixture, Client.NewUser(fixture));
            inviter.Send(new JObject { ["type"] = "create_lobby", ["lobbyType"] = "private" });
            string lobbyId = (string)inviter.WaitFor("create_lobby_response")["lobbyId"];
            inviter.Send(new JObject { ["type"] = "send_lobby_invite", ["lobbyId"] = lobbyId, ["targetUserId"] = user.Id });
            Assert.True(EngineLoop.RunUntil(() => menu.lobbyInviteDialog.activeSelf, 20f));

            // Escape must close only the topmost dialog. The first press hides the invite and
            // leaves the type dialog up; the second press hides that.
            Press(Key.Escape, () => !menu.lobbyInviteDialog.activeSelf);
            Assert.True(menu.lobbyTypeSelectDialog.activeSelf);
            Press(Key.Escape, () => !menu.lobbyTypeSelectDialog.activeSelf);
        }

        [Fact]
        public void AClickOnTheIdLinkCopiesTheIdAndAClickBesideItCopiesNothing()
        {
            var user = Client.NewUser(fixture);
            Client.LaunchInMenu(fixture, user);
            var link = Object.FindFirstObjectByType<LinkClickHandler>();
            // The handler keeps its text component private, so it is read by reflection.
            var text = Client.Field<TextMeshProUGUI>(link, "textMeshPro");
            Assert.True(EngineLoop.RunUntil(() => text.text == "Ваш ID: <link=\"userId\">" + user.Id + "</link>", 20f));
            // The stand-in lays the visible characters out on one line from the left edge, half the font size apart.
            void ClickOnCharacter(int index) => link.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null)
                { position = text.rectTransform.TransformPoint(new Vector3(text.rectTransform.rect.xMin + (index + 0.5f) * text.fontSize / 2f, 0f, 0f)) });
            // Cleared after the launch so that a copy made during start cannot pass the first
            // check.
            GUIUtility.systemCopyBuffer = "";

            // Character 1 lies in the plain prefix before the link, so the clipboard must stay
            // empty.
            ClickOnCharacter(1);
            Assert.Equal("", GUIUtility.systemCopyBuffer);
            // The tag markup is not laid out, so the prefix's length is the index of the first
            // character inside the link. The prefix has 8 characters, so the click lands 8.5 half
            // font sizes from the left edge.
            ClickOnCharacter("Ваш ID: ".Length);
            Assert.Equal(user.Id.ToString(), GUIUtility.systemCopyBuffer);
            Assert.Contains("Скопировано!", text.text);
        }

        [Fact]
        public void LoadingScreenShowsATipAndTheContentFoldersImage()
        {
            Assert.True(Client.SignInShown(Client.Launch()));
            var tips = Object.FindFirstObjectByType<TeacherMessageManager>();
            TeacherMessageObject shown = tips.teacherMessages.Single(t => t.messageTextObject.GetComponent<Text>().text == t.messageText);
            Assert.Equal(shown.teacherName, shown.nameTextObject.GetComponent<Text>().text);

            // LoadImage replaces the 2×2 size with the file's own, so the width compared is that
            // of the same content file the sprite should come from.
            var file = new Texture2D(2, 2);
            file.LoadImage(File.ReadAllBytes(Path.Combine(Application.dataPath, "content", "loading.png")));
            Assert.Equal(file.width, Object.FindFirstObjectByType<ApplyFiles>().GetComponent<Image>().sprite.texture.width);
        }
    }
}
