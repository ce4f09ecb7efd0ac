// Stand-in of the Unity engine: UnityEngine.Object, the base of every engine object.
// Keeps Unity's null rules (a destroyed object compares equal to null), Instantiate (copies
// the object and its components), Destroy (at the end of the frame) and the Find* queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        private static int nextInstanceId = 1;
        private int instanceId;
        internal bool destroyed;
        private string objectName = "";

        public Object()
        {
            instanceId = System.Threading.Interlocked.Increment(ref nextInstanceId);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn)
            {
                return xn && yn;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)CloneObject(original, parent, instantiateInWorldSpace, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)CloneObject(original, parent, true, position, rotation);

        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            CloneObject(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            CloneObject(original, parent, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // An object that is neither a GameObject nor a component is copied member by
                // member here, so a reference-type field of the copy shares its object with the
                // original; Unity instead copies the object's serialized data into the new
                // instance.
                Object copy = (Object)original.MemberwiseClone();
                copy.objectName = original.name + "(Clone)";
                copy.ResetInstanceId();
                return copy;
            }
            GameObject clone = GameObjectCloner.Clone(sourceGo, parent, worldSpace, position, rotation);
            if (original is GameObject)
            {
                return clone;
            }
            int index = Array.IndexOf(sourceGo.ComponentList.ToArray(), (Component)original);
            return clone.ComponentList[index];
        }

        internal Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.ResetInstanceId();
            return copy;
        }

        private void ResetInstanceId()
        {
            instanceId = System.Threading.Interlocked.Increment(ref nextInstanceId);
        }

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj))
            {
                return;
            }
            // allowDestroyingAssets is ignored in this stub, so an asset is destroyed like any
            // other object, unlike Unity, which refuses to destroy an asset unless that argument
            // is true.
            EngineLoop.DestroyNow(obj);
        }

        internal virtual void OnDestroyNow()
        {
            destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadScene);
            }
        }

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            FindFirstObjectByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            (T)FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindFirstObjectByType<T>(findObjectsInactive);

        public static Object FindFirstObjectByType(Type type) => FindAll(type, false).FirstOrDefault();

        public static Object FindAnyObjectByType(Type type) => FindAll(type, false).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<Object> found = FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found = found.OrderBy(o => o.GetInstanceID());
            }
            return found.Cast<T>().ToArray();
        }

        /// <summary>
        /// sortMode is ignored in this stub, so InstanceID gives the same order as None; in Unity,
        /// InstanceID sorts the results.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindAll(type, false).ToArray();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in EngineLoop.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                // When GameObject derives from the type asked for, as with Object itself, this
                // stub returns only the game objects and none of their components, whereas Unity
                // returns every loaded object of that type.
                if (type.IsAssignableFrom(typeof(GameObject)))
                {
                    yield return go;
                    continue;
                }
                foreach (Component c in go.ComponentList)
                {
                    if (!IsNull(c) && type.IsInstanceOfType(c))
                    {
                        yield return c;
                    }
                }
            }
        }
    }
}
