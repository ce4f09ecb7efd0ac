/*
 * Tracks one on-screen button's press state from UI pointer events and, when FixedTouchField is
 * set, turns the pressing finger's or mouse's movement each frame into TouchDist. OnPointerDown
 * records the pointer id and start position. Update then follows the matching touch and refreshes
 * TouchDist and PointerOld. A release, or losing the pointer, ends in ForceRelease. OnlyUp turns
 * the button into a toggle that flips on each press and ignores release, and while
 * DevModMenu.IsMenuOpen is true presses are ignored and a held press is dropped.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace TallaFen.TS.Controls
{
    public class FixedButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public bool Pressed;
        public bool OnlyUp = false;

        public bool FixedTouchField = false;

        public Vector2 TouchDist, PointerOld;

        protected int PointerId;

        /// <summary>Clears pointer state when aiming/firing turns off so TouchDist cannot spin the view.</summary>
        public void ForceRelease()
        {
            Pressed = false;
            TouchDist = Vector2.zero;
            PointerOld = Vector2.zero;
        }

        void Update()
        {
            if (DevModMenu.IsMenuOpen && Pressed)
            {
                ForceRelease();
                return;
            }

            // A touch-field button that is not pressed zeroes its delta every frame, so the last
            // drag frame's value is not read again.
            if (!Pressed)
            {
                if (FixedTouchField)
                    TouchDist = Vector2.zero;
                return;
            }

            if (!FixedTouchField)
                return;

            var mobileTouches = Touch.activeTouches;
            int mobileTouchCount = mobileTouches.Count;

            for (int i = 0; i < mobileTouchCount; i++)
            {
                Touch mobileTouch = mobileTouches[i];
                if (mobileTouch.touchId == PointerId)
                {
                    Vector2 pointerPosition = mobileTouch.screenPosition;
                    // Example: a finger moving from (100,200) to (112,195) gives TouchDist
                    // (12,-5), and PointerOld takes the new position so the next delta starts from
                    // here.
                    TouchDist = pointerPosition - PointerOld;
                    PointerOld = pointerPosition;
                    return;
                }
            }

            // The mouse fallback runs only when there are no touches at all; if touches exist but
            // none has PointerId, the press is released instead.
            if (mobileTouchCount == 0 && InputSystemCompat.GetMouseButton(0))
            {
                Vector2 mousePosition = InputSystemCompat.mousePosition;
                TouchDist = mousePosition - PointerOld;
                PointerOld = mousePosition;
                return;
            }

            ForceRelease();

        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (DevModMenu.IsMenuOpen)
                return;

            if (OnlyUp)
            {
                // Toggle presses leave PointerId and PointerOld untouched, and OnPointerUp does
                // nothing in this mode, so the flipped state persists.
                Pressed = !Pressed;
            }
            else
            {
                Pressed = true;

                PointerId = eventData.pointerId;

                // Seeding PointerOld with the press position makes the first delta in Update
                // measure movement since the press rather than from the origin.
                PointerOld = eventData.position;
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!OnlyUp)
                ForceRelease();
        }
    }
}
