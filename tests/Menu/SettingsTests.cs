// The settings of the main menu: audio volumes, touch and mouse sensitivity, the extra toggles and
// the crosshair editor, applied together by the settings' Apply button or kept from leaving unapplied.
using TallaFen.TS.Controls;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    /// <summary>
    /// Exercises the main menu's settings against PlayerPrefs and the live audio and look values.
    /// The components are located in the scene, and private crosshair controls are reached through
    /// MenuClient.Get. The first test shows that the volume applies at once, while the other
    /// changes wait for Apply. Leaving the settings is blocked until Apply, and separate checks
    /// cover the mouse sensitivity slider and the audio reset. The second test checks that the
    /// crosshair's hue slider keeps its value on a white colour.
    /// </summary>
    [Collection("Game")]
    public class SettingsTests
    {
        private readonly GameFixture fixture;

        public SettingsTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // A new instance runs for every test, so each one starts from a reset fixture.
            fixture.Reset();
        }

        [Fact]
        public void ChangedSettingsAreKeptFromLeavingUntilApplied()
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out _);
            var sidebar = Object.FindFirstObjectByType<MenuSidebarBindings>();
            var editor = Object.FindFirstObjectByType<MobileUIButtonEditor>();
            var crosshair = Object.FindFirstObjectByType<CrosshairSettingsPanel>();
            sidebar.SettingsControllerButton.onClick.Invoke();
            // Waiting for the UI animation to finish keeps later clicks from landing during a
            // panel transition.
            MenuClient.Until(() => menu.CurrentPanel == menu.settingsController && !menu.IsUiAnimating, "settings not opened");

            menu.masterVolumeSlider.value = 0.4f;
            // The volume reaches AudioListener immediately, although PlayerPrefs only gets it on
            // Apply.
            Assert.Equal(0.4f, AudioListener.volume, 3);
            editor.touchSensitivitySlider.value = 2.5f;
            editor.playerCameraColorGradeToggle.isOn = true;
            // The thickness slider belongs to the type editor, so the editor is opened first, and
            // typeSelectButton then confirms the type.
            MenuClient.Get<Button>(crosshair, "openTypeEditorButton").onClick.Invoke();
            MenuClient.Get<Slider>(crosshair, "thicknessSlider").value = 6f;
            MenuClient.Get<Button>(crosshair, "typeSelectButton").onClick.Invoke();

            sidebar.MainControllerButton.onClick.Invoke();
            EngineLoop.RunFrames(20);
            // The request to go to the main panel is refused while changes are unapplied, so
            // settings stays current even after 20 frames.
            Assert.Same(menu.settingsController, menu.CurrentPanel);
            Assert.True(editor.HasUnappliedChanges());

            editor.settingsApplyButton.onClick.Invoke();
            // Each kind of change reaches its own store on Apply: PlayerPrefs keys for volume,
            // touch and colour grade, and CrosshairStylePreferences for the crosshair.
            Assert.Equal(0.4f, PlayerPrefs.GetFloat("MasterVolume"), 3);
            Assert.Equal(2.5f, PlayerPrefs.GetFloat("ControlsTouchSensitivity"), 3);
            Assert.Equal(1, PlayerPrefs.GetInt("PlayerCameraColorGradeEnabledV2"));
            Assert.Equal(6f, CrosshairStylePreferences.Load().LineThickness);
            sidebar.MainControllerButton.onClick.Invoke();
            MenuClient.Until(() => menu.CurrentPanel == menu.mainPanel && !menu.IsUiAnimating, "main panel not opened after apply");

            // The mouse sensitivity slider keeps both keys and the look multiplier.
            Object.FindFirstObjectByType<ChangeMouseSensivety>().slider.value = 3f;
            // A value of 3 must reach both the sensevity and touch keys, as well as MouseLook's
            // multiplier, with no Apply.
            Assert.Equal((3f, 3f, 3f), (PlayerPrefs.GetFloat("sensevity"), PlayerPrefs.GetFloat("ControlsTouchSensitivity"), MouseLook.SensitivityMultiplier));

            // The audio tab's reset button brings the volumes back to full and forgets the saved ones.
            sidebar.SettingsControllerButton.onClick.Invoke();
            MenuClient.Until(() => menu.CurrentPanel == menu.settingsController && !menu.IsUiAnimating, "settings not opened again");
            menu.audioSettingsTabButton.onClick.Invoke();
            // The reset button has no field of its own, so it is found by name in the audio panel.
            menu.audioSettingsPanel.transform.Find("ResetAudioSettingsButton").GetComponent<Button>().onClick.Invoke();
            Assert.Equal((1f, 1f), (menu.masterVolumeSlider.value, AudioListener.volume));
            // The reset removes the saved key rather than writing 1, so later loads fall back to
            // the default.
            Assert.False(PlayerPrefs.HasKey("MasterVolume"));
        }

        [Fact]
        public void TheHueSliderKeepsItsHueOnAWhiteCrosshair()
        {
            MenuUi menu = MenuClient.SignedIn(fixture, out _);
            var crosshair = Object.FindFirstObjectByType<CrosshairSettingsPanel>();
            Object.FindFirstObjectByType<MenuSidebarBindings>().SettingsControllerButton.onClick.Invoke();
            MenuClient.Until(() => menu.CurrentPanel == menu.settingsController && !menu.IsUiAnimating, "settings not opened");
            MenuClient.Get<Button>(crosshair, "openColorEditorButton").onClick.Invoke();
            InputField hex = MenuClient.Get<InputField>(crosshair, "hexInput");
            // Opaque white has no saturation, so the hue cannot be recovered from the colour
            // itself.
            hex.text = "FFFFFFFF";
            // onEndEdit is invoked by hand because setting text alone does not end the edit.
            hex.onEndEdit.Invoke(hex.text);

            Slider hue = MenuClient.Get<Slider>(crosshair, "hueSlider");
            // The midpoint of the slider's own range, so the check holds for whatever limits the
            // scene sets.
            float half = Mathf.Lerp(hue.minValue, hue.maxValue, 0.5f);
            hue.value = half;
            // The value set must stay, so the slider is not re-derived from the white colour after
            // the change.
            Assert.Equal(half, hue.value, 3);
        }
    }
}
