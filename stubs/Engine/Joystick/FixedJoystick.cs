// Stand-in of the Joystick Pack's on-screen joystick (Joystick, FixedJoystick; global namespace).
// No pointer drags it, so Horizontal and Vertical stay 0 unless set.
using UnityEngine;

public class Joystick : MonoBehaviour
{
    public float Horizontal { get; set; }

    public float Vertical { get; set; }

    /// <summary>Releases the stick: the input returns to the centre.</summary>
    public void ResetInput()
    {
        Horizontal = 0f;
        Vertical = 0f;
    }
}

public class FixedJoystick : Joystick
{
}
