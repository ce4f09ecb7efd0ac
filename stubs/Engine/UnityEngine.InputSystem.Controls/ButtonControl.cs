// Stand-in of the Input System package: ButtonControl and KeyControl (with no device behind them,
// they are never pressed; a key of a keyboard a test attached is pressed for the frame it names).
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal int pressedFrame = -1;

        public bool isPressed => pressedFrame == Time.frameCount;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public bool wasReleasedThisFrame => false;
    }

    public class KeyControl : ButtonControl
    {
    }
}
