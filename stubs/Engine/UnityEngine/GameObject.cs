// Stand-in of the Unity engine: GameObject (components, active state, tags and layers, Find,
// SendMessage). Awake/OnEnable/OnDisable follow the active state as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool activeSelfFlag = true;
        internal SceneData SceneOwner;
        private string tagName = "Untagged";

        /// <summary>A prefab held outside the scenes (stand-in): Find* does not see it.</summary>
        internal bool IsAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool wantsRect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t) || RequiresRectTransform(t));
            Transform t0 = wantsRect ? new RectTransform() : new Transform();
            t0.AttachTo(this);
            ComponentList.Add(t0);
            SceneOwner = SceneManager.ObjectTargetScene;
            SceneOwner.Roots.Add(this);
            EngineLoop.RegisterGameObject(this);
            if (components != null)
            {
                foreach (Type type in components)
                {
                    if (!typeof(Transform).IsAssignableFrom(type))
                    {
                        AddComponent(type);
                    }
                }
            }
        }

        internal GameObject(string name, bool rect, bool active)
        {
            this.name = name;
            activeSelfFlag = active;
            Transform t0 = rect ? new RectTransform() : new Transform();
            t0.AttachTo(this);
            ComponentList.Add(t0);
            SceneOwner = SceneManager.ObjectTargetScene;
            SceneOwner.Roots.Add(this);
            EngineLoop.RegisterGameObject(this);
        }

        public Transform transform => (Transform)ComponentList[0];

        public GameObject gameObject => this;

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfFlag)
                {
                    return false;
                }
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public int layer { get; set; }

        public bool isStatic { get; set; }

        public string tag
        {
            get { return tagName; }
            // Any string is accepted as a tag here and null becomes "Untagged"; Unity throws when
            // the tag is not defined in the tag manager.
            set { tagName = value ?? "Untagged"; }
        }

        public bool CompareTag(string tag) => tagName == tag;

        public Scene scene => new Scene(transform.root.gameObject.SceneOwner);

        internal void MoveToScene(SceneData target)
        {
            if (SceneOwner == target)
            {
                return;
            }
            SceneOwner?.Roots.Remove(this);
            SceneOwner = target;
            if (transform.parent == null)
            {
                target.Roots.Add(this);
            }
        }

        internal void SetActiveFlag(bool value)
        {
            activeSelfFlag = value;
        }

        internal void ActivateClone(bool active)
        {
            if (active)
            {
                SetActive(true);
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            bool nowActive = activeInHierarchy;
            if (!wasActive && nowActive)
            {
                EngineLoop.ActivateHierarchy(this);
            }
            else if (wasActive && !nowActive)
            {
                EngineLoop.DeactivateHierarchy(this);
            }
        }

        // ---- components ----

        internal static bool RequiresRectTransform(Type type)
        {
            return type.GetCustomAttributes<RequireComponent>(true)
                .Any(a => a.Types.Any(t => t != null && typeof(RectTransform).IsAssignableFrom(t)));
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                {
                    ReplaceTransformWithRect();
                }
                return transform;
            }
            if (RequiresRectTransform(componentType) && !(transform is RectTransform))
            {
                ReplaceTransformWithRect();
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type t in req.Types)
                {
                    if (t != null && !typeof(Transform).IsAssignableFrom(t) && GetComponent(t) == null && !t.IsAbstract)
                    {
                        AddComponent(t);
                    }
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.AttachTo(this);
            ComponentList.Add(c);
            EngineLoop.OnComponentAdded(c);
            return c;
        }

        private void ReplaceTransformWithRect()
        {
            Transform old = transform;
            RectTransform rect = new RectTransform();
            rect.AttachTo(this);
            rect.CopyFrom(old);
            ComponentList[0] = rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in ComponentList)
            {
                if (!IsNull(c) && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            return ComponentList.FirstOrDefault(c => !IsNull(c) && (c.GetType().Name == type || c.GetType().FullName == type));
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => ComponentList.Where(c => !IsNull(c) && c is T).Cast<T>().ToArray();

        public Component[] GetComponents(Type type) => ComponentList.Where(c => !IsNull(c) && type.IsInstanceOfType(c)).ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return EnumerateHierarchy(includeInactive).SelectMany(g => g.ComponentList)
                .FirstOrDefault(c => !IsNull(c) && type.IsInstanceOfType(c));
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return EnumerateHierarchy(includeInactive).SelectMany(g => g.ComponentList)
                .Where(c => !IsNull(c) && c is T).Cast<T>().ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            return EnumerateHierarchy(includeInactive).SelectMany(g => g.ComponentList)
                .Where(c => !IsNull(c) && type.IsInstanceOfType(c)).ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    list.AddRange(t.gameObject.GetComponents<T>());
                }
            }
            return list.ToArray();
        }

        internal IEnumerable<GameObject> EnumerateHierarchy(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy))
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in transform.ChildList.ToArray())
            {
                foreach (GameObject g in child.gameObject.EnumerateHierarchy(includeInactive))
                {
                    yield return g;
                }
            }
        }

        // ---- messages ----

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in ComponentList.ToArray())
            {
                if (c is MonoBehaviour mb && !IsNull(mb))
                {
                    received |= EngineLoop.InvokeMessage(mb, methodName, value);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (GameObject g in EnumerateHierarchy(false).ToArray())
            {
                // The options argument is never passed on, so nothing is logged when no component
                // in the hierarchy receives the message; with RequireReceiver, Unity logs an error
                // in that case.
                g.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            }
        }

        // ---- find ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                string first = path.Split('/')[0];
                foreach (GameObject root in EngineLoop.AllGameObjects().Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == first))
                {
                    Transform found = path.Length > first.Length ? root.transform.Find(path.Substring(first.Length + 1)) : root.transform;
                    if (found != null && found.gameObject.activeInHierarchy)
                    {
                        return found.gameObject;
                    }
                }
                return null;
            }
            return EngineLoop.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        public static GameObject FindGameObjectWithTag(string tag) =>
            EngineLoop.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.CompareTag(tag));

        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            EngineLoop.AllGameObjects().Where(g => g.activeInHierarchy && g.CompareTag(tag)).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                // Cylinder, Plane and Quad get a BoxCollider here; Unity gives a Cylinder a
                // CapsuleCollider and a Plane or Quad a MeshCollider.
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }
    }
}
