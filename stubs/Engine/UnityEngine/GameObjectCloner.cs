// Stand-in of the Unity engine: what Instantiate does to a GameObject. The hierarchy is copied;
// each script gets a new instance with its serialized fields copied (references into the copied
// hierarchy point at the copies); engine components are copied whole; runtime listeners are not,
// persistent calls are (pointed at the copies).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class GameObjectCloner
    {
        private static readonly Assembly EngineAssembly = typeof(GameObjectCloner).Assembly;

        public static GameObject Clone(GameObject source, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CopyHierarchy(source, null, map);
            root.name = source.name + "(Clone)";
            if (parent != null)
            {
                root.transform.SetParent(parent, worldSpace && !position.HasValue);
            }
            if (position.HasValue)
            {
                root.transform.position = position.Value;
            }
            if (rotation.HasValue)
            {
                root.transform.rotation = rotation.Value;
            }
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component src && !(src is Transform))
                {
                    CopyFields(src, (Component)pair.Value, map);
                }
            }
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is MonoBehaviour mb)
                {
                    EngineLoop.OnComponentAdded(mb);
                }
            }
            root.ActivateClone(source.activeSelf);
            return root;
        }

        private static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, source.transform is RectTransform, false);
            copy.tag = source.tag;
            copy.layer = source.layer;
            map[source] = copy;
            map[source.transform] = copy.transform;
            Transform st = source.transform;
            Transform ct = copy.transform;
            if (parent != null)
            {
                ct.SetParent(parent, false);
            }
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            if (st is RectTransform sr && ct is RectTransform cr)
            {
                cr.anchorMin = sr.anchorMin;
                cr.anchorMax = sr.anchorMax;
                cr.pivot = sr.pivot;
                cr.sizeDelta = sr.sizeDelta;
            }
            foreach (Component c in source.ComponentList)
            {
                if (c is Transform || Object.IsNull(c))
                {
                    continue;
                }
                Component nc = c.GetType().Assembly == EngineAssembly
                    ? (Component)c.ShallowCopy()
                    : (Component)Activator.CreateInstance(c.GetType(), true);
                nc.destroyed = false;
                nc.AttachTo(copy);
                if (nc is MonoBehaviour m)
                {
                    m.Awoken = false;
                    m.Started = false;
                    m.OnEnableCalled = false;
                }
                copy.ComponentList.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in source.transform.ChildList)
            {
                GameObject cc = CopyHierarchy(child.gameObject, ct, map);
                cc.SetActiveFlag(child.gameObject.activeSelf);
            }
            return copy;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            bool engineType = src.GetType().Assembly == EngineAssembly;
            for (Type t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = engineType || ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized);
                    if (!serialized || f.IsInitOnly && !engineType)
                    {
                        continue;
                    }
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, 0, engineType));
                }
            }
            if (dst is Behaviour db && src is Behaviour sb)
            {
                db.SetEnabledFlag(sb.enabled);
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth, bool engineType)
        {
            switch (value)
            {
                // A null field stays null in the copy; Unity's Instantiate instead gives the copy
                // a new instance for a null field whose type is a custom serializable class.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case UnityEventBase ev:
                    return ev.CopyPersistentCalls(o => map.TryGetValue(o, out Object copied) ? copied : o);
                case string _:
                    return value;
                case Array array:
                    Array newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++)
                    {
                        newArray.SetValue(CopyValue(array.GetValue(i), map, depth + 1, engineType), i);
                    }
                    return newArray;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 6 || engineType)
            {
                return value;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map, depth + 1, false));
                }
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !type.IsValueType && type.Namespace?.StartsWith("System") != true)
            {
                object copy = Activator.CreateInstance(type, true);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized && !f.IsInitOnly)
                        {
                            f.SetValue(copy, CopyValue(f.GetValue(value), map, depth + 1, false));
                        }
                    }
                }
                return copy;
            }
            // A value whose type is neither a List nor a [Serializable] class outside the System
            // namespace (a Dictionary, or a class without [Serializable]) is handed over as the
            // same reference, so the source and the copy share it. Unity's Instantiate does not
            // copy such fields, and the new instance keeps whatever its own field initializers
            // give.
            return value;
        }
    }
}
