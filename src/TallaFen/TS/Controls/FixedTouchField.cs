/*
 * Turns drags on a UI area into a look delta for each frame, exposed as TouchDist. OnPointerDown
 * claims one pointer, ignoring other pointers while held and presses over the weapon HUD. For
 * touch pointers in mobile look mode, Update polls that finger's position directly; otherwise
 * OnDrag gathers movement into _pendingRawDelta for Update to consume. Each raw delta passes
 * through FilterRawDelta (deadzone, plus sensitivity, acceleration and a cap on PC) and then
 * through exponential smoothing based on unscaled time. ForceReleaseLook clears all pointer state
 * and runs on release, on disable, and whenever the dev menu is open or MobileHudCameraLookBlocker
 * blocks the tracked pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.UI;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace TallaFen.TS.Controls
{
    /// <summary>
    /// Native Unity EventSystem drag + mobile touch ids.
    /// Mobile uses the raw finger delta with no max-delta clamp.
    /// </summary>
    public class FixedTouchField : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        public const string SensitivityPrefKey = "ControlsTouchSensitivity";
        public const string AccelerationPrefKey = "ControlsTouchAcceleration";
        public const string SmoothingPrefKey = "ControlsTouchLookSmoothing";

        public const float RecommendedSensitivity = 1.28f;
        public const float RecommendedAcceleration = 0.78f;
        public const float RecommendedSmoothing = 24f;
        public const float MaxSensitivity = 8f;

        private const float DefaultSensitivity = RecommendedSensitivity;
        private const float DefaultAcceleration = RecommendedAcceleration;
        private const float DefaultSmoothing = RecommendedSmoothing;
        /// <summary>
        /// Per-frame magnitude cap, applied only to PC deltas after sensitivity and acceleration.
        /// </summary>
        private const float MaxLookDeltaPerFramePc = 38f;
        private const float MobileDeadzonePx = 0.5f;
        private const float PcDeadzonePx = 1.5f;

        [SerializeField]
        private float sensitivity = DefaultSensitivity;
        [SerializeField]
        private float acceleration = DefaultAcceleration;
        [SerializeField]
        private float lookSmoothing = DefaultSmoothing;
        /// <summary>
        /// -1 means no pointer is claimed; ForceReleaseLook sets it back to this.
        /// </summary>
        public int PointerId = -1;

        public Vector2 TouchDist, PointerOld;

        public bool Pressed;

        private Vector2 _smoothedDist;
        /// <summary>
        /// Sum of OnDrag movement since the last Update, so several drag events in one frame become
        /// a single delta that Update consumes and zeroes.
        /// </summary>
        private Vector2 _pendingRawDelta;
        /// <summary>
        /// True when the claimed pointer is a touch; Update then polls the finger and OnDrag
        /// returns early, so movement is not counted twice.
        /// </summary>
        private bool _trackingEnhancedTouch;

        public bool IsTrackingPointer(int pointerId)
        {
            // After a release PointerId is -1 and Pressed is false, so this is false for every id.
            return Pressed && PointerId == pointerId;
        }

        private void Awake()
        {
            // The EventSystem only delivers pointer events to this object if its Graphic is a
            // raycast target.
            EnsureRaycastTarget();
        }

        void Start()
        {
            ApplySavedSettings();
            EnsureRaycastTarget();
        }

        private void EnsureRaycastTarget()
        {
            var graphic = GetComponent<UnityEngine.UI.Graphic>();
            if (graphic != null)
            {
                graphic.raycastTarget = true;
            }
        }

        private bool IsMobileLookMode()
        {
            // Mobile mode can be on away from mobile platforms; with a non-touch pointer it still
            // uses the OnDrag path, but without PC sensitivity or cap.
            return Application.isMobilePlatform
                || (PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingMobileMode());
        }

        void Update()
        {
            if (DevModMenu.IsMenuOpen)
            {
                ForceReleaseLook();
                return;
            }

            if (ShouldBlockLook())
            {
                ForceReleaseLook();
                return;
            }

            bool mobile = IsMobileLookMode();
            Vector2 rawDelta = Vector2.zero;

            // If no active finger carries PointerId, rawDelta stays zero this frame and the press
            // is not released here.
            if (Pressed && mobile && _trackingEnhancedTouch)
            {
                var fingers = Touch.activeFingers;
                for (int i = 0; i < fingers.Count; i++)
                {
                    Finger finger = fingers[i];
                    if (!finger.isActive || finger.currentTouch.touchId != PointerId)
                    {
                        continue;
                    }

                    Vector2 current = finger.screenPosition;
                    rawDelta = FilterRawDelta(current - PointerOld, true);
                    PointerOld = current;
                    break;
                }
                // Cleared so that drag movement gathered before this path was taken is never
                // applied later.
                _pendingRawDelta = Vector2.zero;
            }
            else
            {
                Vector2 consume = _pendingRawDelta;
                _pendingRawDelta = Vector2.zero;
                // When not pressed the consumed delta is discarded, not carried over.
                rawDelta = Pressed
                    ? FilterRawDelta(consume, mobile)
                    : Vector2.zero;
            }

            float smoothing = lookSmoothing;
            // A smoothing value of 0.01 or below turns smoothing off, and the filtered delta
            // passes straight through.
            if (smoothing <= 0.01f)
            {
                _smoothedDist = rawDelta;
                TouchDist = rawDelta;
                return;
            }

            // t = 1 - exp(-k·dt) keeps the feel independent of frame rate. Example: smoothing 24
            // at 60 fps gives exp(-0.4) ≈ 0.670 and t ≈ 0.33, so each frame closes about a third
            // of the gap. The Max keeps the rate at least 1.
            float t = 1f - Mathf.Exp(-Mathf.Max(1f, smoothing) * Time.unscaledDeltaTime);
            _smoothedDist = Vector2.Lerp(_smoothedDist, rawDelta, t);
            TouchDist = _smoothedDist;
        }

        private bool ShouldBlockLook()
        {
            if (DevModMenu.IsMenuOpen)
            {
                return true;
            }

            // The HUD blocker is only consulted while a pointer is held.
            return Pressed && MobileHudCameraLookBlocker.ShouldBlockLook(PointerId);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (DevModMenu.IsMenuOpen)
            {
                return;
            }

            // Presses over the weapon HUD never claim the look pointer.
            if (MobileHudCameraLookBlocker.IsScreenPointOverWeaponHud(eventData.position))
            {
                return;
            }

            int candidateId = GetTrackingPointerId(eventData);
            // While one pointer is held, presses from other ids are ignored; a repeat press from
            // the same id re-seeds the state.
            if (Pressed && PointerId != candidateId)
            {
                return;
            }

            Pressed = true;
            PointerId = candidateId;
            _trackingEnhancedTouch = eventData is ExtendedPointerEventData extended
                                     && extended.pointerType == UIPointerType.Touch;
            PointerOld = eventData.position;
            _pendingRawDelta = Vector2.zero;
            _smoothedDist = Vector2.zero;
            TouchDist = Vector2.zero;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // A release from another pointer is ignored while held; when nothing is held, any
            // release still runs the full reset.
            if (GetTrackingPointerId(eventData) != PointerId && Pressed)
            {
                return;
            }

            ForceReleaseLook();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!Pressed || _trackingEnhancedTouch || GetTrackingPointerId(eventData) != PointerId)
            {
                return;
            }

            if (ShouldBlockLook())
            {
                ForceReleaseLook();
                return;
            }

            Vector2 current = eventData.position;
            _pendingRawDelta += current - PointerOld;
            PointerOld = current;
        }

        private static int GetTrackingPointerId(PointerEventData eventData)
        {
            // Touches use touchId so the id matches Finger.currentTouch.touchId polled in Update;
            // other pointers use pointerId.
            if (eventData is ExtendedPointerEventData extended
                && extended.pointerType == UIPointerType.Touch)
            {
                return extended.touchId;
            }

            return eventData.pointerId;
        }

        /// <summary>Clears pointer state when aiming/UI modal turns off so look cannot get stuck.</summary>
        public void ForceReleaseLook()
        {
            Pressed = false;
            PointerId = -1;
            _trackingEnhancedTouch = false;
            TouchDist = Vector2.zero;
            _pendingRawDelta = Vector2.zero;
            _smoothedDist = Vector2.zero;
            PointerOld = Vector2.zero;
        }

        private void OnDisable()
        {
            ForceReleaseLook();
        }

        private Vector2 FilterRawDelta(Vector2 rawDelta, bool mobile)
        {
            float deadzone = mobile ? MobileDeadzonePx : PcDeadzonePx;
            if (rawDelta.magnitude < deadzone)
                return Vector2.zero;

            // Mobile deltas skip sensitivity, acceleration and the cap, and return the raw finger
            // delta once it is past the deadzone.
            if (mobile)
                return rawDelta;

            // Sensitivity is clamped to 4 here, so saved values between 4 and MaxSensitivity act
            // as 4.
            float sens = Mathf.Clamp(sensitivity, 0f, 4f);
            float accel = Mathf.Clamp(acceleration, 0f, 3f);
            float accelMultiplier = 1f;

            if (accel > 0.001f)
            {
                // Example: a 26 px delta gives SmoothStep(0.5) = 0.5 and weight 0.16, so the
                // multiplier is lerp(1, 0.78, 0.16) ≈ 0.965. With sensitivity 1.28 the result is
                // about 32.1, under the 38 cap. Deltas of 52 px or more reach the largest weight,
                // 0.32.
                float speedT = Mathf.SmoothStep(0f, 1f, rawDelta.magnitude / 52f);
                accelMultiplier = Mathf.Lerp(1f, accel, speedT * 0.32f);
            }

            Vector2 delta = rawDelta * sens * accelMultiplier;
            if (delta.magnitude > MaxLookDeltaPerFramePc)
                delta = delta.normalized * MaxLookDeltaPerFramePc;

            return delta;
        }

        public void ApplySavedSettings()
        {
            // Sensitivity and acceleration are loaded unclamped, because FilterRawDelta clamps
            // them on use.
            sensitivity = PlayerPrefs.GetFloat(SensitivityPrefKey, DefaultSensitivity);
            acceleration = PlayerPrefs.GetFloat(AccelerationPrefKey, DefaultAcceleration);
            lookSmoothing = Mathf.Clamp(
                PlayerPrefs.GetFloat(SmoothingPrefKey, DefaultSmoothing),
                0f,
                30f);
        }

        /// <summary>
        /// Only writes PlayerPrefs; live instances change only when ApplySavedSettings is called on
        /// them.
        /// </summary>
        public static void SaveSettings(float newSensitivity, float newAcceleration, float newSmoothing = DefaultSmoothing)
        {
            PlayerPrefs.SetFloat(SensitivityPrefKey, Mathf.Clamp(newSensitivity, 0f, MaxSensitivity));
            PlayerPrefs.SetFloat(AccelerationPrefKey, Mathf.Clamp(newAcceleration, 0f, 3f));
            PlayerPrefs.SetFloat(SmoothingPrefKey, Mathf.Clamp(newSmoothing, 0f, 30f));
        }
    }
}
