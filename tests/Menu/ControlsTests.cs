// The in-match mobile controls (the "Controls" scene: input hub, on-screen buttons, joystick and
// look field) and the HUD layout editor of the settings that places them.
using TallaFen.TS.Controls;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.EventSystems;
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

        private static PointerEventData Pointer(float x, float y) => new PointerEventData(EventSystem.current) { pointerId = 1, position = new Vector2(x, y) };

        [Fact]
        public void OnScreenControlsDriveThePlayersInput()
        {
            SceneManager.LoadSceneNow("InGameUICanvas");
            MenuClient.Until(() => PlayerInputManager.instance?.inputMobile != null, "controls not loaded by the in-match UI");
            PlayerInputManager input = PlayerInputManager.instance;
            InputMobile mobile = input.inputMobile;
            Assert.NotNull(mobile);
            Assert.NotSame(mobile.fire, mobile.jump);
            input.testMobileUI = true;

            mobile.joystick.Horizontal = 1f;
            mobile.joystick.Vertical = -0.5f;
            mobile.jump.OnPointerDown(Pointer(10, 10));
            mobile.rotate.OnPointerDown(Pointer(500, 300));
            mobile.rotate.OnDrag(Pointer(560, 300));
            EngineLoop.RunFrames(2);
            Assert.Equal((1f, -0.5f, true), (input.InputX, input.InputY, input.Jump));
            Assert.True(input.MouseX > 0f && input.MouseY == 0f, "look not turned right: " + input.MouseX);

            mobile.rotate.OnPointerUp(Pointer(560, 300));
            input.FreezePlayerControls = true;
            EngineLoop.RunFrames(1);
            Assert.Equal((0f, 0f, 0f), (input.InputX, input.InputY, input.MouseX));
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
