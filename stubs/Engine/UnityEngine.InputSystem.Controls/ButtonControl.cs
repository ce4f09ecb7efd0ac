// Stand-in of the Input System package: ButtonControl and KeyControl (with no device behind them,
// they are never pressed; a key or mouse button of a device a test attached goes down in the frame
// it names and stays held until the frame it is let go).
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int pressedFrame = -1;

        private int releasedFrame = -1;

        public bool isPressed => pressedFrame >= 0 && pressedFrame <= Time.frameCount
            && (releasedFrame < pressedFrame || releasedFrame > Time.frameCount);

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount && releasedFrame >= pressedFrame;

        /// <summary>The button goes down in the next frame (a button already held stays held).</summary>
        internal void PressNextFrame()
        {
            if (releasedFrame < pressedFrame)
            {
                return;
            }
            pressedFrame = Time.frameCount + 1;
        }

        /// <summary>The button is let go in the next frame (a button not held stays up).</summary>
        internal void ReleaseNextFrame()
        {
            if (pressedFrame < 0 || releasedFrame >= pressedFrame)
            {
                return;
            }
            releasedFrame = Time.frameCount + 1;
        }
    }

    public class KeyControl : ButtonControl
    {
    }
}
