using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace TallaFen.TS.Controls
{
    /// <summary>
    /// The local player's input hub. Every frame it reads the on-screen controls of InputMobile
    /// (joystick, look field, jump and aim buttons) in mobile mode, and keyboard and mouse through
    /// the Input System otherwise, into the movement axes, look deltas and action flags that the
    /// player scripts read. FreezePlayerControls and an open dev menu zero movement and look,
    /// FreezeMovementOnly only movement. The static Pc* members read keyboard and mouse for any
    /// script; InputSystemCompat forwards to them.
    /// </summary>
    public class PlayerInputManager : MonoBehaviour
    {
        /// <summary>Look axes use the legacy input scale: 0.1 per pixel of mouse or finger movement.</summary>
        private const float LookAxisPerPixel = 0.1f;
        /// <summary>A legacy scroll-wheel notch is 0.1; the Input System reports 120 per notch.</summary>
        private const float ScrollAxisPerUnit = 0.1f / 120f;

        public static PlayerInputManager instance;

        public InputMobile inputMobile;
        [Tooltip("Touch controls on desktop, to test the mobile HUD.")]
        public bool testMobileUI;

        public float InputX, InputY;
        public float MouseX, MouseY;
        public bool Aim, Jump, NextWeapon, Scoreboard;
        public bool FreezePlayerControls;
        public bool FreezeMovementOnly;
        public bool DevModMenuOpen;

        private bool lastMobileAimPressed;

        public static bool BackPressedThisFrame => PcKeyDown(KeyCode.Escape);

        public static Vector3 PcMousePosition => Mouse.current != null ? (Vector3)Mouse.current.position.ReadValue() : Vector3.zero;

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        void Update()
        {
            if (IsUsingMobileMode())
                ReadMobileControls();
            else
                ReadKeyboardAndMouse();

            if (FreezePlayerControls || DevModMenuOpen)
                InputX = InputY = MouseX = MouseY = 0f;
            else if (FreezeMovementOnly)
                InputX = InputY = 0f;
        }

        private void ReadMobileControls()
        {
            InputMobile mobile = inputMobile;
            Vector2 look = mobile != null && mobile.rotate != null ? mobile.rotate.TouchDist : Vector2.zero;
            InputX = mobile != null && mobile.joystick != null ? mobile.joystick.Horizontal : 0f;
            InputY = mobile != null && mobile.joystick != null ? mobile.joystick.Vertical : 0f;
            MouseX = look.x * LookAxisPerPixel;
            MouseY = look.y * LookAxisPerPixel;
            if (mobile == null || DevModMenuOpen)
                return;
            if (mobile.jump != null && mobile.jump.Pressed)
                Jump = true;
            // The aim button toggles; Aim follows its changes only, so a HUD aim button that sets
            // Aim directly is not overridden every frame.
            bool aimPressed = mobile.aim != null && mobile.aim.Pressed;
            if (aimPressed != lastMobileAimPressed)
            {
                lastMobileAimPressed = aimPressed;
                Aim = aimPressed && CanCurrentWeaponAim();
            }
        }

        private void ReadKeyboardAndMouse()
        {
            InputX = PcAxis("Horizontal");
            InputY = PcAxis("Vertical");
            MouseX = PcAxis("Mouse X");
            MouseY = PcAxis("Mouse Y");
            if (FreezePlayerControls || DevModMenuOpen)
                return;
            // The right mouse button toggles aiming, for weapons that can aim.
            if (PcMouseButtonDown(1))
                Aim = !Aim && CanCurrentWeaponAim();
            if (PcAxis("Mouse ScrollWheel") != 0f)
                NextWeapon = true;
        }

        public bool IsUsingMobileMode()
        {
            return Application.isMobilePlatform || testMobileUI;
        }

        public bool IsUsingPCMode()
        {
            return !IsUsingMobileMode();
        }

        /// <summary>True when the local player's current weapon allows aiming.</summary>
        public bool CanCurrentWeaponAim()
        {
            PlayerWeaponManager weapons = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
            PlayerWeapon weapon = weapons != null && weapons.CurrentWeapon != null ? weapons.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
            return weapon != null && weapon.canAim;
        }

        public void ResetAimToggle()
        {
            Aim = false;
            lastMobileAimPressed = false;
            if (inputMobile != null && inputMobile.aim != null)
                inputMobile.aim.ForceRelease();
        }

        /// <summary>Clears aim, jump, weapon switch and look, e.g. when a menu takes the input.</summary>
        public void ResetCombatInputs()
        {
            ResetAimToggle();
            Jump = false;
            NextWeapon = false;
            MouseX = MouseY = 0f;
        }

        /// <summary>True while the local player is in a match on a team and alive, with the map loaded.</summary>
        public static bool IsInPlayableGame()
        {
            GameManager gm = GameManager.instance;
            return gm != null && MultiplayerNetwork.inRoom && gm.HasTeam && gm.IsAlive && !gm.IsMapLoadingScreenActive();
        }

        public static bool PcKeyDown(KeyCode key)
        {
            ButtonControl control = Control(key);
            return control != null && control.wasPressedThisFrame;
        }

        public static bool PcKeyHeld(KeyCode key)
        {
            ButtonControl control = Control(key);
            return control != null && control.isPressed;
        }

        public static bool PcMouseButton(int button)
        {
            ButtonControl control = MouseButton(button);
            return control != null && control.isPressed;
        }

        public static bool PcMouseButtonDown(int button)
        {
            ButtonControl control = MouseButton(button);
            return control != null && control.wasPressedThisFrame;
        }

        public static bool PcMouseButtonUp(int button)
        {
            ButtonControl control = MouseButton(button);
            return control != null && control.wasReleasedThisFrame;
        }

        /// <summary>The legacy axes: "Horizontal", "Vertical" (WASD and arrows), "Mouse X", "Mouse Y", "Mouse ScrollWheel".</summary>
        public static float PcAxis(string axis)
        {
            switch (axis)
            {
                case "Horizontal":
                    return KeyAxis(Key.D, Key.RightArrow) - KeyAxis(Key.A, Key.LeftArrow);
                case "Vertical":
                    return KeyAxis(Key.W, Key.UpArrow) - KeyAxis(Key.S, Key.DownArrow);
                case "Mouse X":
                    return Mouse.current != null ? Mouse.current.delta.ReadValue().x * LookAxisPerPixel : 0f;
                case "Mouse Y":
                    return Mouse.current != null ? Mouse.current.delta.ReadValue().y * LookAxisPerPixel : 0f;
                case "Mouse ScrollWheel":
                    return Mouse.current != null ? Mouse.current.scroll.ReadValue().y * ScrollAxisPerUnit : 0f;
                default:
                    return 0f;
            }
        }

        private static float KeyAxis(Key key, Key alternative)
        {
            Keyboard keyboard = Keyboard.current;
            return keyboard != null && (keyboard[key].isPressed || keyboard[alternative].isPressed) ? 1f : 0f;
        }

        private static ButtonControl Control(KeyCode code)
        {
            int mouseButton = code - KeyCode.Mouse0;
            if (mouseButton >= 0 && mouseButton <= 2)
                return MouseButton(mouseButton);
            Key key = ToKey(code);
            return key != Key.None && Keyboard.current != null ? Keyboard.current[key] : null;
        }

        private static ButtonControl MouseButton(int button)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
                return null;
            return button == 0 ? mouse.leftButton : button == 1 ? mouse.rightButton : button == 2 ? mouse.middleButton : null;
        }

        /// <summary>KeyCode (legacy numbering) to the Input System's Key; keys without a match give Key.None.</summary>
        private static Key ToKey(KeyCode code)
        {
            if (code >= KeyCode.A && code <= KeyCode.Z)
                return Key.A + (code - KeyCode.A);
            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9)
                return Key.Digit1 + (code - KeyCode.Alpha1);
            if (code >= KeyCode.F1 && code <= KeyCode.F12)
                return Key.F1 + (code - KeyCode.F1);
            switch (code)
            {
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                default: return Key.None;
            }
        }
    }
}
