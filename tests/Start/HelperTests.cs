// Localisation, the device log, the profiler overlay and the small helpers that scenes wire.
using System.IO;
using System.Linq;
using TallaFen.TS.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.Start
{
    [Collection("Game")]
    public class HelperTests
    {
        private readonly GameFixture fixture;

        public HelperTests(GameFixture fixture)
        {
            this.fixture = fixture;
            Client.Reset(fixture);
        }

        /// <summary>A scene object with these scripts, filled as a scene file fills it.</summary>
        private static T SceneObject<T>(params System.Type[] more) where T : Component =>
            SceneBuilder.Build(new[] { new[] { typeof(T) }.Concat(more).ToArray() })[0].GetComponent<T>();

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

        [Fact]
        public void ChosenLanguageAppliesAfterTheRestart()
        {
            Assert.True(Client.SignInShown(Client.Launch()));
            GameLocalization.SetLanguage(GameLocalization.Language.English);
            Assert.Equal("Смена языка", Client.Notice);
            Client.ClickNotice(0);
            Assert.True(EngineLoop.QuitRequested);

            LoadingScript loading = Client.Launch();
            Assert.True(Client.SignInShown(loading));
            Assert.Equal("Choose a sign-in method", loading.info_txt.text);
        }

        [Fact]
        public void StartWritesTheDeviceLogWithoutGameplayNoise()
        {
            Assert.True(Client.SignInShown(Client.Launch()));
            Debug.Log("[TDM] noise");
            string log = File.ReadAllText(Path.Combine(Application.persistentDataPath, "game_log.txt"));
            Assert.Contains("[LOG]   [Session]", log);
            Assert.DoesNotContain("[TDM] noise", log);
        }

        [Fact]
        public void ProfilerOverlayShowsTheFrameRateAndPCyclesItsModes()
        {
            Client.Launch();
            Assert.True(EngineLoop.RunUntil(() => ResourceProfiler.instance != null && ResourceProfiler.instance.profilerText.text.Contains("FPS:"), 3f));
            Assert.StartsWith("<b>═══ PROFILER", ResourceProfiler.instance.profilerText.text);
            Press(Key.A + (KeyCode.P - KeyCode.A), () => ResourceProfiler.instance.profilerText.text.StartsWith("<b>═══ EXTENDED PROFILER"));
        }

        [Fact]
        public void EscapeClicksTheBackButtonOfTheTopmostOpenPanel()
        {
            var handler = SceneObject<EscapeBackHandler>();
            var panels = new GameObject[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject panel = panels[i] = new GameObject("Panel" + i);
                var canvas = new GameObject("Canvas" + i).AddComponent<Canvas>();
                canvas.sortingOrder = i * 5;
                var back = new GameObject("Back" + i).AddComponent<Button>();
                back.onClick.AddListener(() => panel.SetActive(false));
                handler.actions.Add(new EscapeBackHandler.EscapeAction { button = back, parents = new[] { panel }, canvas = canvas });
            }
            Press(Key.Escape, () => !panels[1].activeSelf);
            Assert.True(panels[0].activeSelf);
            Press(Key.Escape, () => !panels[0].activeSelf);
        }

        [Fact]
        public void LinkTextShowsTheSignedInUsersId()
        {
            var user = Client.NewUser(fixture);
            Client.LaunchInMenu(fixture, user);
            var text = Client.Field<TextMeshProUGUI>(Object.FindFirstObjectByType<LinkClickHandler>(), "textMeshPro");
            text.text = "Ваш ID: {укажите ID}";
            Assert.True(EngineLoop.RunUntil(() => text.text == "Ваш ID: " + user.Id, 2f));
        }

        [Fact]
        public void TeacherTipsFollowTheirWeights()
        {
            var tips = SceneObject<TeacherMessageManager>();
            Text name = new GameObject("Name").AddComponent<Text>();
            Text message = new GameObject("Message").AddComponent<Text>();
            foreach (var (who, weight) in new[] { ("Never", 0f), ("Always", 1f) })
            {
                tips.teacherMessages.Add(new TeacherMessageObject
                {
                    teacherName = who, messageText = who + "!", probability = weight,
                    nameTextObject = name.gameObject, messageTextObject = message.gameObject,
                });
            }
            EngineLoop.RunFrames(200);
            Assert.Equal("Always", name.text);
            Assert.Equal("Always!", message.text);
        }

        [Fact]
        public void ApplyFilesPutsTheContentImageOnItsTarget()
        {
            string folder = Path.Combine(Application.dataPath, "content");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "start_test.png"), new Texture2D(6, 4).EncodeToPNG());
            var go = new GameObject("Applied");
            go.SetActive(false);
            var image = go.AddComponent<Image>();
            var apply = go.AddComponent<ApplyFiles>();
            Client.SetField(apply, "filePath", "start_test.png");
            Client.SetField(apply, "targetObject", go);
            go.SetActive(true);
            EngineLoop.RunFrames(1);
            Assert.Equal(6, image.sprite.texture.width);
        }

        [Fact]
        public void SixDigitCodeIsReadFromItsCells()
        {
            var go = new GameObject("Code");
            go.SetActive(false);
            var code = go.AddComponent<SixDigitCodeInput>();
            InputField[] cells = Enumerable.Range(0, 6).Select(i => new GameObject("d" + i).AddComponent<InputField>()).ToArray();
            Client.SetField(code, "digits", cells);
            go.SetActive(true);
            for (int i = 0; i < 6; i++)
                cells[i].text = (i + 1).ToString();
            Assert.Equal("123456", code.Code);
            Assert.True(code.IsComplete);
            cells[2].text = "";
            Assert.Equal("12456", code.Code);
            Assert.False(code.IsComplete);
        }

        [Fact]
        public void MiniProfileShowsTheServersUser()
        {
            var user = Client.NewUser(fixture);
            var mini = SceneObject<MiniProfileDisplay>();
            mini.profileUrl = "https://game.example/TS/search_user.php";
            mini.LoadProfile(user.Id);
            Assert.True(EngineLoop.RunUntil(() => mini.nicknameText.text == user.Nickname, 5f));
            Assert.Equal("ID: " + user.Id, mini.idText.text);
        }
    }
}
