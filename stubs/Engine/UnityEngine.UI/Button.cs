// Stand-in of the Unity UI package: Button. onClick invokes its listeners when code or a test
// calls onClick.Invoke(); the stand-in engine presses nothing by itself.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
