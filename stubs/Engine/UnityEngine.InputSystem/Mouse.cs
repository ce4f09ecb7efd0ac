// Stand-in of the Input System package: Mouse. No device is present: Mouse.current is null unless a test
// attaches one, points it and presses its buttons.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; set; }

        public Vector2Control position { get; } = new Vector2Control();

        public Vector2Control delta { get; } = new Vector2Control();

        public Vector2Control scroll { get; } = new Vector2Control();

        public ButtonControl leftButton { get; } = new ButtonControl();

        public ButtonControl rightButton { get; } = new ButtonControl();

        public ButtonControl middleButton { get; } = new ButtonControl();

        /// <summary>Stand-in: the user presses (or lets go of) the button during the next frame.</summary>
        public void Press(ButtonControl button, bool down = true)
        {
            if (down)
            {
                button.pressedFrame = Time.frameCount + 1;
            }
            else
            {
                button.releasedFrame = Time.frameCount + 1;
            }
        }

        /// <summary>Stand-in: the user moves the pointer to the screen point.</summary>
        public void MoveTo(Vector2 point)
        {
            position.value = point;
        }
    }
}
