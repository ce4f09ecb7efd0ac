// The HUD layout editor of the settings that places the on-screen controls (the "Controls" scene).
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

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

        /// <summary>
        /// Looked up again on each access, so after the relaunch it reads the fire button of the
        /// new input layout.
        /// </summary>
        private static RectTransform Fire => PlayerInputManager.instance.inputMobile.fire.GetComponent<RectTransform>();

        private static MobileUIButtonEditor OpenEditor()
        {
            var editor = Object.FindFirstObjectByType<MobileUIButtonEditor>();
            editor.openEditorButton.onClick.Invoke();
            // The test waits until the editor has bound its movable buttons.
            MenuClient.Until(() => editor.movableButtons.Length > 0, "controls not bound to the editor");
            return editor;
        }

        [Fact]
        public void HudLayoutEditedInTheSettingsPlacesTheMatchButtons()
        {
            MenuClient.SignedIn(fixture, out var user);
            MobileUIButtonEditor editor = OpenEditor();
            Assert.Contains(Fire, editor.movableButtons);
            // The mouse grabs the fire button 10 px right of its centre and drags it.
            Vector2 grab = (Vector2)Fire.position + new Vector2(10f, 0f);
            Mouse mouse = Mouse.current = new Mouse();
            mouse.MoveTo(grab);
            mouse.Press(mouse.leftButton);
            EngineLoop.RunFrames(2);
            mouse.MoveTo(grab + new Vector2(320f, 48f));
            EngineLoop.RunFrames(2);
            mouse.Release(mouse.leftButton);
            EngineLoop.RunFrames(2);
            Mouse.current = null;
            // The anchored position must equal the drag offset exactly, so the 10 px grab offset
            // must not shift the button.
            Assert.Equal(new Vector2(320f, 48f), Fire.anchoredPosition);
            editor.controlsSaveButton.onClick.Invoke();

            // The program started again keeps the layout.
            MultiplayerNetwork.PrepareForReconnect();
            Start.Client.LaunchInMenu(fixture, user);
            OpenEditor();
            Assert.Equal(new Vector2(320f, 48f), Fire.anchoredPosition);
        }
    }
}
