// Stand-in of the Input System package: ButtonControl and KeyControl (with no device behind them,
// they are never pressed).
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed => false;

        public bool wasPressedThisFrame => false;

        public bool wasReleasedThisFrame => false;
    }

    public class KeyControl : ButtonControl
    {
    }
}
