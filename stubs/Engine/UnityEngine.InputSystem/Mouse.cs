// Stand-in of the Input System package: Mouse. No device is present: Mouse.current is null unless a test
// attaches one, moves it and presses its buttons.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; set; }

        /// <summary>Stand-in: a mouse attached by a test points at the screen's centre, where a game's locked cursor sits.</summary>
        public Mouse()
        {
            position.Change(new Vector2(Screen.width / 2f, Screen.height / 2f), false);
        }

        public Vector2Control position { get; } = new Vector2Control();

        public Vector2Control delta { get; } = new Vector2Control(true);

        public Vector2Control scroll { get; } = new Vector2Control(true);

        public ButtonControl leftButton { get; } = new ButtonControl();

        public ButtonControl rightButton { get; } = new ButtonControl();

        public ButtonControl middleButton { get; } = new ButtonControl();

        /// <summary>Stand-in: the user presses the button in the next frame and holds it until Release.</summary>
        public void Press(ButtonControl button)
        {
            button.PressNextFrame();
        }

        /// <summary>Stand-in: the user lets go of the button in the next frame.</summary>
        public void Release(ButtonControl button)
        {
            button.ReleaseNextFrame();
        }

        /// <summary>Stand-in: the user moves the pointer to the screen point; the next frame's delta is the movement.</summary>
        public void MoveTo(Vector2 point)
        {
            delta.Change(point - position.ReadValue(), true);
            position.Change(point, false);
        }
    }
}
