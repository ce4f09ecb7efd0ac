// Stand-in of the Input System package: TouchPhase (the phase of a touch).
namespace UnityEngine.InputSystem
{
    public enum TouchPhase
    {
        None = 0,
        Began = 1,
        Moved = 2,
        Ended = 3,
        Canceled = 4,
        Stationary = 5
    }
}
