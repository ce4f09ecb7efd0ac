// The HUD layout editor of the settings that places the on-screen controls (the "Controls" scene).
using TallaFen.TS.Controls;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    [Collection("Game")]
    public class ControlsTests
    {
        private readonly GameFixture fixture;

        public ControlsTests(GameFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Fact]
        public void HudLayoutEditedInTheSettingsPlacesTheMatchButtons()
        {
            MenuClient.SignedIn(fixture, out _);
            var editor = Object.FindFirstObjectByType<MobileUIButtonEditor>();
            editor.openEditorButton.onClick.Invoke();
            MenuClient.Until(() => editor.movableButtons.Length > 0, "controls not bound to the editor");
            RectTransform fire = PlayerInputManager.instance.inputMobile.fire.GetComponent<RectTransform>();
            Assert.Contains(fire, editor.movableButtons);
            fire.anchoredPosition = new Vector2(320f, -48f);
            editor.controlsSaveButton.onClick.Invoke();

            ControlsSceneUIBridge.UnloadIfLoaded();
            MenuClient.Until(() => PlayerInputManager.instance.inputMobile == null, "controls not unloaded");
            ControlsSceneUIBridge.EnsureControlsSceneLoaded();
            MenuClient.Until(() => PlayerInputManager.instance?.inputMobile != null, "controls not loaded again");
            EngineLoop.RunFrames(2);
            Assert.Equal(new Vector2(320f, -48f), PlayerInputManager.instance.inputMobile.fire.GetComponent<RectTransform>().anchoredPosition);
        }
    }
}
