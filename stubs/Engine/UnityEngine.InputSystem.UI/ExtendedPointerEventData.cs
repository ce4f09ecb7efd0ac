// Stand-in of the Input System package: the UI pointer event data that carries the kind of
// pointer and the touch id (UIPointerType, ExtendedPointerEventData).
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerType
    {
        None = 0,
        Touch = 2
    }

    public class ExtendedPointerEventData : PointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public UIPointerType pointerType { get; set; }

        public int touchId { get; set; }
    }
}
