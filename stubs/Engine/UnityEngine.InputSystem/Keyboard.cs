// Stand-in of the Input System package: Keyboard and Key (the Input System's key numbering). No
// device is present: Keyboard.current is null unless a test attaches one and presses (holds) and lets go of its keys.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; set; }

        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl control) ? control : keys[key] = new KeyControl();

        /// <summary>Stand-in: the user presses the key in the next frame and holds it until Release.</summary>
        public void Press(Key key)
        {
            this[key].PressNextFrame();
        }

        /// <summary>Stand-in: the user lets go of the key in the next frame.</summary>
        public void Release(Key key)
        {
            this[key].ReleaseNextFrame();
        }
    }

    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, A = 15, D = 18, E = 19, S = 33, W = 37, Z = 40, Digit1 = 41, Digit0 = 50,
        LeftShift = 51, LeftCtrl = 55, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64,
        F1 = 94, F12 = 105
    }
}
