using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using TallaFen.TS.Controls;
using TouchPhase = UnityEngine.TouchPhase;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

/// <summary>
/// Touch API поверх New Input System: тот же смысл, что у Input.GetTouch / Input.touchCount,
/// но источник — EnhancedTouch. Значения позиций в пикселях, как в legacy Input.touches.
/// </summary>
public static class InputSystemCompat
{
    /// <summary>
    /// Counts only touches EnhancedTouch is tracking, which is 0 until EnhancedTouchSupport is
    /// enabled.
    /// </summary>
    public static int touchCount => Touch.activeTouches.Count;

    /// <summary>Позиция мыши в пикселях, как в Input.mousePosition (0,0, если мыши нет).</summary>
    public static Vector3 mousePosition => Mouse.current != null ? (Vector3)Mouse.current.position.ReadValue() : Vector3.zero;

    /// <summary>
    /// Позиция указателя (палец/курсор) в пикселях. Приоритет — последнее активное касание,
    /// иначе мышь.
    /// </summary>
    public static Vector3 pointerPosition
    {
        get
        {
            // Берём ПОСЛЕДНЕЕ активное касание — список идёт в порядке начала касаний.
            var touches = Touch.activeTouches;
            if (touches.Count > 0) return (Vector3)touches[touches.Count - 1].screenPosition;
            return mousePosition;
        }
    }

    /// <summary>
    /// Runs before the first scene loads, so activeTouches is already live when any scene script
    /// first reads touchCount.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void EnableEnhancedTouch()
    {
        EnhancedTouchSupport.Enable();
    }

    public static TouchInput GetTouch(int index)
    {
        var touches = Touch.activeTouches;
        // The uint cast makes a negative index huge, so one comparison rejects both ends. For
        // example, -1 becomes 4294967295.
        if ((uint)index >= (uint)touches.Count)
        {
            throw new System.ArgumentOutOfRangeException(nameof(index));
        }
        return new TouchInput(touches[index]);
    }

    // ── Проброс PC-клавиатуры/мыши (делегат в PlayerInputManager.Pc*) ──
    public static bool GetKeyDown(KeyCode key) => PlayerInputManager.PcKeyDown(key);
    public static bool GetKey(KeyCode key) => PlayerInputManager.PcKeyHeld(key);
    public static bool GetMouseButton(int button) => PlayerInputManager.PcMouseButton(button);
    public static bool GetMouseButtonDown(int button) => PlayerInputManager.PcMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => PlayerInputManager.PcMouseButtonUp(button);
    public static float GetAxis(string axis) => PlayerInputManager.PcAxis(axis);

    public struct TouchInput
    {
        public int fingerId { get; }
        public Vector2 position { get; }
        public Vector2 deltaPosition { get; }
        public TouchPhase phase { get; }

        internal TouchInput(Touch touch)
        {
            // fingerId carries the Input System touchId, not a legacy finger index.
            fingerId = touch.touchId;
            position = touch.screenPosition;
            deltaPosition = touch.delta;
            phase = ConvertPhase(touch.phase);
        }

        private static TouchPhase ConvertPhase(UnityEngine.InputSystem.TouchPhase phase)
        {
            switch (phase)
            {
                case UnityEngine.InputSystem.TouchPhase.Began:
                    return TouchPhase.Began;
                case UnityEngine.InputSystem.TouchPhase.Moved:
                    return TouchPhase.Moved;
                case UnityEngine.InputSystem.TouchPhase.Stationary:
                    return TouchPhase.Stationary;
                case UnityEngine.InputSystem.TouchPhase.Ended:
                    return TouchPhase.Ended;
                case UnityEngine.InputSystem.TouchPhase.Canceled:
                // Any phase without a legacy match, including None, is reported as Canceled.
                default:
                    return TouchPhase.Canceled;
            }
        }
    }
}
