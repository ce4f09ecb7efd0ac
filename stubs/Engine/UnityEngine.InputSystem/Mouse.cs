// Stand-in of the Input System package: Mouse. No device is present: Mouse.current is null.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current => null;

        public Vector2Control position { get; } = new Vector2Control();

        public Vector2Control delta { get; } = new Vector2Control();

        public Vector2Control scroll { get; } = new Vector2Control();

        public ButtonControl leftButton { get; } = new ButtonControl();

        public ButtonControl rightButton { get; } = new ButtonControl();

        public ButtonControl middleButton { get; } = new ButtonControl();
    }
}
