// Stand-in of the Input System package: Vector2Control (a control that reads a Vector2; with no
// device behind it, it reads zero; a pointer a test attached reads where it was moved, and its
// delta control the movement in the frame it happens, zero after).
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        private Vector2 value;

        private int frame = -1;

        private bool perFrame;

        internal Vector2Control(bool perFrame = false)
        {
            this.perFrame = perFrame;
        }

        public Vector2 ReadValue() => !perFrame || frame == Time.frameCount ? value : Vector2.zero;

        /// <summary>Sets the value from the next frame on (a per-frame value adds up the changes of that frame).</summary>
        internal void Change(Vector2 change, bool add)
        {
            int next = Time.frameCount + 1;
            value = add && frame == next ? value + change : change;
            frame = next;
        }
    }
}
