using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;
using TallaFen.TS.Controls;

public class OpenChat : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{

    public static OpenChat instance;

    public FixedButton sendButton;

    public bool Click;
    public bool Pressed;


    public void OnPointerDown(PointerEventData eventData)
    {
        // Each press flips Click, so it works as an on/off toggle. Pressed is true only while the
        // pointer is held down.
        Click = !Click;
        Pressed = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        Pressed = false;
    }

    void Awake()
    {
        instance = this; //this script in scene instaciates here, so instance static will be not null
    }
}
