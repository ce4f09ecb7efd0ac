// Stand-in of the Unity engine: ScriptableObject (a data asset; Awake/OnEnable are called on creation).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = type.Name;
            EngineLoop.InvokeAssetMessage(so, "Awake");
            EngineLoop.InvokeAssetMessage(so, "OnEnable");
            return so;
        }
    }
}
