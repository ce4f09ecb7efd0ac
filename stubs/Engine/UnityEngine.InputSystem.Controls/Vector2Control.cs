// Stand-in of the Input System package: Vector2Control (a control that reads a Vector2; with no
// device behind it, it reads zero).
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        public Vector2 ReadValue() => Vector2.zero;
    }
}
