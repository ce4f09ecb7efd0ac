// Stand-in of the Unity engine: UnityEngine.Events (UnityAction, UnityEvent and its generic
// kinds). Invoke calls the persistent calls that a scene or prefab file holds (kept by Instantiate,
// which points them at the copy's objects; RemoveAllListeners leaves them, as in the engine), then
// the listeners added at run time in the order they were added.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase
    {
        private readonly List<(Object Target, string Method, object[] Argument)> persistentCalls = new List<(Object, string, object[])>();

        public abstract void RemoveAllListeners();

        public int GetPersistentEventCount() => persistentCalls.Count;

        /// <summary>A call that the scene or prefab file holds: a public method of the target that takes no argument or the event's arguments (the editor's UnityEventTools.AddPersistentListener).</summary>
        public void AddPersistentListener(Object target, string methodName) => persistentCalls.Add((target, methodName, null));

        /// <summary>A call that the file holds with its one fixed argument (the editor's AddBoolPersistentListener and its kin), e.g. GameObject.SetActive(true).</summary>
        public void AddPersistentListener<T>(Object target, string methodName, T argument) => persistentCalls.Add((target, methodName, new object[] { argument }));

        /// <summary>A new event of this kind with the persistent calls, their targets mapped (Instantiate: into the copy).</summary>
        internal UnityEventBase CopyPersistentCalls(Func<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach ((Object target, string method, object[] argument) in persistentCalls)
            {
                copy.persistentCalls.Add((map(target), method, argument));
            }
            return copy;
        }

        protected void InvokePersistentCalls(params object[] args)
        {
            foreach ((Object target, string method, object[] argument) in persistentCalls.ToArray())
            {
                if (Object.IsNull(target))
                {
                    continue;
                }
                object[] given = argument ?? args;
                MethodInfo[] methods = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
                MethodInfo m = Array.Find(methods, x => x.Name == method && x.GetParameters().Length == 0 && argument == null)
                    ?? Array.Find(methods, x => x.Name == method && x.GetParameters().Length == given.Length);
                m.Invoke(target, m.GetParameters().Length == 0 ? null : given);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public override void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            InvokePersistentCalls();
            foreach (UnityAction a in listeners.ToArray())
            {
                a();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        public override void RemoveAllListeners() => listeners.Clear();

        public void Invoke(T0 arg0)
        {
            InvokePersistentCalls(arg0);
            foreach (UnityAction<T0> a in listeners.ToArray())
            {
                a(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        private readonly List<UnityAction<T0, T1>> listeners = new List<UnityAction<T0, T1>>();

        public void AddListener(UnityAction<T0, T1> call) => listeners.Add(call);

        public void RemoveListener(UnityAction<T0, T1> call) => listeners.Remove(call);

        public override void RemoveAllListeners() => listeners.Clear();

        public void Invoke(T0 arg0, T1 arg1)
        {
            InvokePersistentCalls(arg0, arg1);
            foreach (UnityAction<T0, T1> a in listeners.ToArray())
            {
                a(arg0, arg1);
            }
        }
    }
}
