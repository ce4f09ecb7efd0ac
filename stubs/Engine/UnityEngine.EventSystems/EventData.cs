// Stand-in of the Unity UI package: the event data handed to the pointer handlers
// (BaseEventData, PointerEventData). The stand-in engine sends no pointer events by itself;
// code and tests build these and call the handlers.
namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        protected bool m_Used;

        public virtual bool used => m_Used;

        public virtual void Use()
        {
            m_Used = true;
        }
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public int pointerId { get; set; } = -1;

        public Vector2 position { get; set; }

        public InputButton button { get; set; }

        public Camera pressEventCamera { get; set; }
    }
}
