// Stand-in of the Joystick Pack's on-screen joystick (Joystick, FixedJoystick; global namespace).
// A UI element: a pointer pressed and dragged on it moves the stick as the pack's joystick does:
// the input is the pointer's offset from the stick's centre over its radius (half its size), at
// most 1 long; letting go returns it to the centre.
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
public class Joystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    private Vector2 input;

    public float Horizontal => input.x;

    public float Vertical => input.y;

    public void OnPointerDown(PointerEventData eventData)
    {
        OnDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        Vector2 radius = ((RectTransform)transform).sizeDelta / 2f;
        Vector2 offset = eventData.position - (Vector2)transform.position;
        input = new Vector2(offset.x / radius.x, offset.y / radius.y);
        if (input.magnitude > 1f)
        {
            input = input.normalized;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        ResetInput();
    }

    /// <summary>Releases the stick: the input returns to the centre.</summary>
    public void ResetInput()
    {
        input = Vector2.zero;
    }
}

public class FixedJoystick : Joystick
{
}
