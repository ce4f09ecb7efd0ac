// Stand-in of the Input System package: EnhancedTouch (Touch, Finger, EnhancedTouchSupport).
// No touchscreen is present, so there are no active touches or fingers.
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        /// <summary>Stand-in: there is no touchscreen to track; enabling succeeds and changes nothing.</summary>
        public static void Enable()
        {
        }
    }

    public struct Touch
    {
        public static ReadOnlyArray<Touch> activeTouches => new ReadOnlyArray<Touch>(new Touch[0]);

        public static ReadOnlyArray<Finger> activeFingers => new ReadOnlyArray<Finger>(new Finger[0]);

        public int touchId { get; }

        public Vector2 screenPosition { get; }

        public Vector2 delta { get; }

        public TouchPhase phase { get; }
    }

    public class Finger
    {
        public bool isActive => false;

        public Touch currentTouch => default;

        public Vector2 screenPosition => Vector2.zero;
    }
}
