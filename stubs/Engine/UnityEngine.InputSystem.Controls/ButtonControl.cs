// Stand-in of the Input System package: ButtonControl and KeyControl (with no device behind them,
// they are never pressed; a key or mouse button of a device a test attached is pressed or let go in the frame it names).
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal int pressedFrame = -1;

        internal int releasedFrame = -1;

        public bool isPressed => pressedFrame == Time.frameCount;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
    }

    public class KeyControl : ButtonControl
    {
    }
}
