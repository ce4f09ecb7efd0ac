// Stand-in of the Input System package: Vector2Control (a control that reads a Vector2; with no
// device behind it, it reads zero; a pointer a test attached reads where it was moved).
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }
}
