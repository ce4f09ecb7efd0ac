// Stand-in of the Input System package: Keyboard and Key (the Input System's key numbering). No
// device is present: Keyboard.current is null.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current => null;

        public KeyControl this[Key key] => new KeyControl();
    }

    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, A = 15, D = 18, S = 33, W = 37, Z = 40, Digit1 = 41, Digit0 = 50,
        LeftShift = 51, LeftCtrl = 55, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64,
        F1 = 94, F12 = 105
    }
}
