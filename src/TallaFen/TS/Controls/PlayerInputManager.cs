using UnityEngine;

namespace TallaFen.TS.Controls
{
    public class PlayerInputManager : MonoBehaviour
    {
        public static PlayerInputManager instance;

        public InputMobile inputMobile;
        public bool testMobileUI;

        public float InputX, InputY;
        public float MouseX, MouseY;
        public bool Aim, Jump, NextWeapon, Scoreboard;

        public bool FreezePlayerControls;
        public bool FreezeMovementOnly;
        public bool DevModMenuOpen;

        public static bool BackPressedThisFrame => false;
        public static Vector3 PcMousePosition => Vector3.zero;

        public static bool PcKeyDown(KeyCode key) => false;
        public static bool PcKeyHeld(KeyCode key) => false;
        public static bool PcMouseButton(int button) => false;
        public static bool PcMouseButtonDown(int button) => false;
        public static bool PcMouseButtonUp(int button) => false;
        public static float PcAxis(string axis) => 0f;
        public static bool IsInPlayableGame() => false;

        public bool IsUsingPCMode() => false;
        public bool IsUsingMobileMode() => false;
        public bool CanCurrentWeaponAim() => false;
        public void ResetAimToggle() { }
        public void ResetCombatInputs() { }
    }
}
