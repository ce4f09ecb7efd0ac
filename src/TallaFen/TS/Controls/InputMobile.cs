/*
 * Holds the mobile control widgets, registers itself with PlayerInputManager on Start, and drives
 * the scoreboard from Tab on non-mobile platforms or from the scoreboard button on mobile. Update
 * acts only when that held state changes, rate-limited by scoreboardToggleDelay. It forwards each
 * change to InGameUI, to TDM.ShowScoreBoard when opening inside a multiplayer room, and to
 * PlayerInputManager.Scoreboard. The remaining methods apply saved button positions, release held
 * input, or show and hide all widgets together.
 */
using UnityEngine;
using TallaFen.TS.UI;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.Controls
{
    public class InputMobile : MonoBehaviour
    {
        public FixedButton fire;
        public FixedButton aim;
        public FixedButton pause;
        public FixedButton jump;
        public FixedButton down;
        public FixedButton scoreboardButton;

        public FixedJoystick joystick;

        public FixedTouchField rotate;

        private bool scoreboardToggled = false;
        private float scoreboardToggleDelay = 0.1f;
        private bool lastScoreboardState = false;
        private float lastToggleTime = 0f;

        public void ApplySavedButtonPositions()
        {
            MobileUIButtonPositioner.ApplyPositionsTo(new FixedButton[]
            {
                fire, aim, pause, jump, down, scoreboardButton
            });
        }

        private void SetButtonPosition(FixedButton btn)
        {
            if (btn == null) return;
            
            RectTransform rt = btn.GetComponent<RectTransform>();
            if (rt == null) return;
            
            string buttonName = rt.name;
            if (PlayerPrefs.HasKey(buttonName + "_x") && PlayerPrefs.HasKey(buttonName + "_y"))
            {
                float savedX = PlayerPrefs.GetFloat(buttonName + "_x");
                float savedY = PlayerPrefs.GetFloat(buttonName + "_y");
                rt.anchoredPosition = new Vector2(savedX, savedY);
            }
        }

        void Start()
        {
            // PlayerInputManager.instance is used without a null check, so it must be set before
            // this Start runs.
            PlayerInputManager.instance.inputMobile = this;

            if (scoreboardButton != null)
            {
                // Hold mode makes Pressed follow the finger, so the scoreboard shows only while
                // held.
                scoreboardButton.OnlyUp = false;
            }

            ApplySavedButtonPositions();
        }

        void Update()
        {
            bool scoreboardPressed = false;

            if (!Application.isMobilePlatform)
            {
                scoreboardPressed = PlayerInputManager.PcKeyHeld(KeyCode.Tab);
            }
            else if (scoreboardButton != null)
            {
                scoreboardPressed = scoreboardButton.Pressed;
            }
            
            // Example: if the state flips within 0.1 s of the last toggle, lastScoreboardState is
            // not updated, so the change is retried each frame and applied once 0.1 s have passed,
            // provided it still differs.
            if (scoreboardPressed != lastScoreboardState)
            {
                if (Time.time - lastToggleTime > scoreboardToggleDelay)
                {
                    lastToggleTime = Time.time;
                    lastScoreboardState = scoreboardPressed;

                    if (InGameUI.instance != null)
                    {
                        InGameUI.instance.ToggleScoreboardUI(scoreboardPressed);

                        // The TDM lookup runs only when opening the scoreboard inside a room.
                        if (scoreboardPressed && MultiplayerNetwork.inRoom)
                        {
                            var tdm = FindAnyObjectByType<TDM>();
                            if (tdm != null)
                            {
                                tdm.ShowScoreBoard();
                            }
                        }
                    }

                    if (PlayerInputManager.instance != null)
                    {
                        PlayerInputManager.instance.Scoreboard = scoreboardPressed;
                    }
                }
            }
        }

        public void ReleaseAllButtons()
        {
            foreach (var btn in new FixedButton[]
            {
                fire, aim, pause, jump, down, scoreboardButton
            })
            {
                if (btn != null)
                    btn.ForceRelease();
            }

            ReleaseJoystickAndLook();
        }

        public void ReleaseJoystickAndLook()
        {
            if (joystick != null)
                joystick.ResetInput();

            if (rotate != null)
                rotate.TouchDist = Vector2.zero;
        }

        public void SetButtonsActive(bool active)
        {
            // When UseControlsSceneBridge is set, widget visibility is left untouched.
            if (InGameUI.instance != null && InGameUI.instance.UseControlsSceneBridge)
            {
                return;
            }

            bool showButtons = active;

            foreach (var btn in new FixedButton[]
            {
                fire, aim, pause, jump, down, scoreboardButton
            })
            {
                if (btn != null && btn.gameObject != null)
                    btn.gameObject.SetActive(showButtons);
            }

            if (joystick != null && joystick.gameObject != null)
                joystick.gameObject.SetActive(active);

            // Deactivating the touch field runs its OnDisable, which calls ForceReleaseLook.
            if (rotate != null && rotate.gameObject != null)
                rotate.gameObject.SetActive(active);
        }
    }
}
