// Stand-in of the Unity UI package: UIBehaviour, the base of the UI components (a MonoBehaviour
// whose Awake/OnEnable/OnDisable/OnDestroy the frame loop calls like any script's).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
