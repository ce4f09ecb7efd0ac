// Stand-in of the Unity engine: what loading a scene file does to the scene's objects. There
// are no scene files, so the host names each scene's root objects and their scripts; this
// creates them, gives every serialized field what a scene file would (a blank object of an engine
// type, the scene's own object of a script type, an inactive prefab for a prefab field, empty
// lists and strings), and then wakes the objects (Awake, OnEnable) as the engine does after loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    public static class SceneBuilder
    {
        private static readonly Assembly EngineAssembly = typeof(SceneBuilder).Assembly;
        private static GameObject prefabHolder;

        /// <summary>Creates one root object per entry (an entry is the list of one object's scripts), fills their fields and wakes them;
        /// with a step before the fields are filled (what the scene file sets itself: a prefab with its scripts ...) and one after,
        /// before the objects wake (the values that the scene file holds).</summary>
        public static GameObject[] Build(Action<IList<Component>> beforeFill, Action<IList<Component>> afterFill, params Type[][] objects)
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (Type[] scripts in objects)
            {
                GameObject go = new GameObject(scripts[0].Name, scripts.Any(GameObject.RequiresRectTransform), false);
                foreach (Type t in scripts)
                {
                    go.AddComponent(t);
                }
                roots.Add(go);
            }
            List<Component> scene = roots.SelectMany(r => r.ComponentList).ToList();
            beforeFill?.Invoke(scene);
            foreach (GameObject go in roots)
            {
                foreach (Component c in go.ComponentList.ToArray())
                {
                    if (!(c is Transform))
                    {
                        Fill(c, scene, 0);
                    }
                }
            }
            afterFill?.Invoke(scene);
            foreach (GameObject go in roots)
            {
                if (!storedOff.Remove(go))
                {
                    go.SetActive(true);
                }
            }
            return roots.ToArray();
        }

        private static readonly HashSet<GameObject> storedOff = new HashSet<GameObject>();

        /// <summary>In the step after the fields are filled: an object of the scene that the scene file stores switched off; it does not wake with the scene.</summary>
        public static void StoreOff(GameObject go) => storedOff.Add(go);

        /// <summary>A prefab: an object outside every scene, never woken, that Instantiate copies.</summary>
        public static GameObject Prefab(string name, params Type[] scripts)
        {
            if (prefabHolder == null)
            {
                prefabHolder = new GameObject("Prefabs", false, false);
                Object.DontDestroyOnLoad(prefabHolder);
                prefabHolder.IsAsset = true;
            }
            GameObject go = new GameObject(name, scripts.Any(GameObject.RequiresRectTransform), true);
            go.IsAsset = true;
            go.transform.SetParent(prefabHolder.transform, false);
            foreach (Type t in scripts)
            {
                go.AddComponent(t);
            }
            foreach (Component c in go.ComponentList.ToArray())
            {
                if (!(c is Transform))
                {
                    Fill(c, go.ComponentList, 1);
                }
            }
            return go;
        }

        private static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        /// <summary>Fills the serialized fields of a script as a scene file would.</summary>
        public static void Fill(Component target, IList<Component> scene, int depth) => FillFields(target, target, scene, depth, 0);

        /// <summary>The fields of a script or of a serializable object nested in it (its objects go under the owner).</summary>
        private static void FillFields(object target, Component owner, IList<Component> scene, int depth, int nesting)
        {
            for (Type t = target.GetType(); t != null && t.Assembly != EngineAssembly; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A saved array of serializable objects holds no empty slots: each element is an object.
                    if (IsSerialized(f) && f.GetValue(target) is Array items && items.Length > 0 && !typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        for (int i = 0; i < items.Length; i++)
                        {
                            items.SetValue(items.GetValue(i) ?? ValueFor(f.FieldType.GetElementType(), f.Name, owner, scene, depth, nesting), i);
                        }
                    }
                    if (!IsSerialized(f) || f.GetValue(target) != null && !(f.GetValue(target) is Object o && Object.IsNull(o)))
                    {
                        continue;
                    }
                    object value = ValueFor(f.FieldType, f.Name, owner, scene, depth, nesting);
                    if (value != null)
                    {
                        f.SetValue(target, value);
                    }
                }
            }
        }

        private static object ValueFor(Type type, string fieldName, Component owner, IList<Component> scene, int depth, int nesting)
        {
            if (type == typeof(string))
            {
                return "";
            }
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(type);
            }
            if (type == typeof(GameObject))
            {
                if (IsPrefabField(fieldName))
                {
                    return Prefab(fieldName);
                }
                return Child(owner, fieldName, Type.EmptyTypes, false).gameObject;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                Type concrete = Concrete(type);
                if (concrete == null)
                {
                    return null;
                }
                if (concrete.Assembly == EngineAssembly)
                {
                    if (typeof(Transform).IsAssignableFrom(concrete))
                    {
                        return Child(owner, fieldName, Type.EmptyTypes, concrete == typeof(RectTransform)).transform;
                    }
                    Component engine = Child(owner, fieldName, new[] { concrete }, false).GetComponent(concrete);
                    FillEngineComponent(engine);
                    return engine;
                }
                Component existing = scene.FirstOrDefault(c => c != owner && concrete.IsInstanceOfType(c));
                if (existing != null)
                {
                    return existing;
                }
                if (IsPrefabField(fieldName) && depth < 2)
                {
                    return Prefab(fieldName, concrete).GetComponent(concrete);
                }
                return null;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (type.IsAbstract || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                {
                    return null;
                }
                if (typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    return type.Assembly == EngineAssembly ? ScriptableObject.CreateInstance(type) : null;
                }
                Object asset = (Object)Activator.CreateInstance(type, true);
                asset.name = fieldName;
                return asset;
            }
            if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false)
                && type.GetConstructor(Type.EmptyTypes) != null && !typeof(Delegate).IsAssignableFrom(type) && !typeof(IEnumerable).IsAssignableFrom(type))
            {
                object nested = Activator.CreateInstance(type);
                if (nesting < 2)
                {
                    FillFields(nested, owner, scene, depth, nesting + 1);
                }
                return nested;
            }
            return null;
        }

        private static bool IsPrefabField(string fieldName) =>
            fieldName.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || fieldName.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0;

        private static Type Concrete(Type type)
        {
            if (!type.IsAbstract && !type.IsInterface)
            {
                return type;
            }
            Type[] candidates = EngineAssembly.GetTypes().Concat(type.Assembly == EngineAssembly ? new Type[0] : type.Assembly.GetTypes())
                .Where(t => type.IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && typeof(Component).IsAssignableFrom(t)
                    && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                .OrderBy(t => t.Name.Length).ToArray();
            return candidates.FirstOrDefault();
        }

        private static Transform Child(Component owner, string name, Type[] components, bool rect)
        {
            GameObject go = new GameObject(name, rect || components.Any(GameObject.RequiresRectTransform) || owner.transform is RectTransform, true);
            go.transform.SetParent(owner.transform, false);
            foreach (Type t in components)
            {
                go.AddComponent(t);
            }
            return go.transform;
        }

        /// <summary>Engine components made for a field get their own component-typed properties (a ScrollRect its content, ...).</summary>
        private static void FillEngineComponent(Component engine)
        {
            foreach (PropertyInfo p in engine.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!p.CanWrite || !p.CanRead || p.GetIndexParameters().Length > 0 || p.DeclaringType.Assembly != EngineAssembly)
                {
                    continue;
                }
                bool component = typeof(Component).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(Transform);
                if (!component || p.GetValue(engine) is Object existing && !Object.IsNull(existing) || p.DeclaringType == typeof(Component))
                {
                    continue;
                }
                Type concrete = Concrete(p.PropertyType);
                if (concrete == null || concrete.Assembly != EngineAssembly)
                {
                    continue;
                }
                Transform child = Child(engine, p.Name, typeof(Transform).IsAssignableFrom(concrete) ? Type.EmptyTypes : new[] { concrete },
                    concrete == typeof(RectTransform));
                p.SetValue(engine, typeof(Transform).IsAssignableFrom(concrete) ? (object)child : child.GetComponent(concrete));
            }
        }
    }
}
