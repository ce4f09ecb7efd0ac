// Stand-in of the Unity engine: the player loop. Owns every live GameObject, calls the
// MonoBehaviour messages (Awake, OnEnable, Start, FixedUpdate and the physics step, Update,
// LateUpdate, OnGUI, OnDisable, OnDestroy), runs coroutines and Invoke, completes async
// operations, runs posted main-thread work (async/await continuations) and destroys objects at
// the end of the frame.
// The host and the tests drive it with Step / RunFrames / RunUntil.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private sealed class CoroutineState
        {
            public MonoBehaviour Owner;
            public Coroutine Handle;
            public IEnumerator Root;
            public string MethodName;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public object Waiting;
            public float ResumeTime;
            public bool Done;
        }

        private sealed class InvokeState
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due;
            public float Repeat;
        }

        private sealed class DelayedDestroy
        {
            public Object Target;
            public float Due;
        }

        private sealed class LoopSyncContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainThreadQueue.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
                {
                    d(state);
                    return;
                }
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    MainThreadQueue.Enqueue(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<CoroutineState> coroutines = new List<CoroutineState>();
        private static readonly List<InvokeState> invokes = new List<InvokeState>();
        private static readonly List<DelayedDestroy> destroyQueue = new List<DelayedDestroy>();
        private static readonly List<AsyncOperation> asyncOperations = new List<AsyncOperation>();
        internal static readonly ConcurrentQueue<Action> MainThreadQueue = new ConcurrentQueue<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly LoopSyncContext syncContext = new LoopSyncContext();
        private static int mainThreadId = -1;
        private static double realtimeWarp;
        private static float fixedAccumulator;

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Exceptions thrown by the scripts inside the loop (they are logged and the loop goes on, as in the engine).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static double RealtimeSeconds => clock.Elapsed.TotalSeconds + realtimeWarp;

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            lock (gameObjects)
            {
                return gameObjects.Where(g => !g.destroyed && !g.transform.root.gameObject.IsAsset).ToArray();
            }
        }

        internal static void RegisterGameObject(GameObject go)
        {
            lock (gameObjects)
            {
                gameObjects.Add(go);
            }
        }

        /// <summary>Makes the calling thread the engine's main thread and installs the main-thread synchronization context.</summary>
        public static void BindMainThread()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(syncContext);
        }

        // ---- driving the loop ----

        /// <summary>Runs one frame that lasts deltaTime seconds of game time.</summary>
        public static void Step(float deltaTime)
        {
            // As in the engine, the main thread's scripts always run under the loop's context
            // (a test runner may have put its own around the test body).
            if (Thread.CurrentThread.ManagedThreadId != mainThreadId || SynchronizationContext.Current != syncContext)
            {
                BindMainThread();
            }
            deltaTime = Mathf.Min(deltaTime, Time.maximumDeltaTime);
            Time.AdvanceFrame(deltaTime);
            double gameTime = Time.unscaledTimeAsDouble;
            double real = clock.Elapsed.TotalSeconds + realtimeWarp;
            if (gameTime > real)
            {
                realtimeWarp += gameTime - real;
            }

            RunMainThreadQueue();
            SceneManager.ProcessPendingLoads();
            PollAsyncOperations();

            fixedAccumulator += Time.deltaTime;
            int fixedSteps = 0;
            while (fixedAccumulator >= Time.fixedDeltaTime && fixedSteps < 8)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                fixedSteps++;
                Time.InFixedStep = true;
                CallOnActive("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Time.InFixedStep = false;
                ResumeCoroutines(typeof(WaitForFixedUpdate));
            }
            if (fixedSteps == 8)
            {
                fixedAccumulator = 0f;
            }

            RunStarts();
            CallOnActive("Update");
            RunInvokes();
            ResumeCoroutines(null);
            CallOnActive("LateUpdate");
            // OnGUI is called once per frame here; Unity calls it at least twice per frame, once
            // for the Layout event and once for Repaint, and again for each input event.
            CallOnActive("OnGUI");
            ResumeCoroutines(typeof(WaitForEndOfFrame));
            RunDestroyQueue();
        }

        /// <summary>Runs frames of deltaTime seconds.</summary>
        public static void RunFrames(int frames, float deltaTime = 1f / 30f)
        {
            for (int i = 0; i < frames; i++)
            {
                Step(deltaTime);
            }
        }

        /// <summary>Runs frames of deltaTime game seconds until the condition holds or timeoutSeconds of real time pass; sleeps a little between frames so that sockets and web requests progress.</summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds = 10f, float deltaTime = 1f / 30f)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < timeoutSeconds)
            {
                Step(deltaTime);
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(1);
            }
            return condition();
        }

        /// <summary>Runs the loop in real time at the target frame rate until Application.Quit or the time limit.</summary>
        public static void RunRealtime(double maxSeconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            double last = sw.Elapsed.TotalSeconds;
            while (!QuitRequested && sw.Elapsed.TotalSeconds < maxSeconds)
            {
                double now = sw.Elapsed.TotalSeconds;
                Step((float)(now - last));
                last = now;
                // A targetFrameRate of zero or below paces these frames at 60 a second here; on
                // desktop with vSync off, Unity renders as fast as it can in that case.
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double frameEnd = now + 1.0 / fps;
                double sleep = frameEnd - sw.Elapsed.TotalSeconds;
                if (sleep > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(sleep));
                }
            }
        }

        /// <summary>Destroys every object and clears the loop's state, the platform back to a desktop's (between tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (go.transform.parent == null)
                {
                    DestroyNow(go);
                }
            }
            lock (gameObjects)
            {
                gameObjects.Clear();
            }
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            asyncOperations.Clear();
            while (MainThreadQueue.TryDequeue(out _))
            {
            }
            Exceptions.Clear();
            QuitRequested = false;
            Application.platform = RuntimePlatform.LinuxPlayer;
            SceneManager.ResetScenes();
        }

        private static void RunMainThreadQueue()
        {
            int n = MainThreadQueue.Count;
            for (int i = 0; i < n && MainThreadQueue.TryDequeue(out Action a); i++)
            {
                Guard(a);
            }
        }

        /// <summary>Runs a script callback as the engine does: an exception is logged and the loop goes on.</summary>
        public static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ReportException(e);
            }
        }

        internal static void ReportException(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            lock (Exceptions)
            {
                Exceptions.Add(e);
            }
            Debug.LogException(e);
        }

        // ---- messages ----

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (methodCache)
            {
                if (methodCache.TryGetValue((type, name), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                        .OrderBy(m => m.GetParameters().Length)
                        .FirstOrDefault();
                }
                methodCache[(type, name)] = found;
                return found;
            }
        }

        internal static object InvokeMethod(MonoBehaviour target, string name, object arg)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null)
            {
                return null;
            }
            ParameterInfo[] ps = m.GetParameters();
            object[] args = ps.Length == 0 ? null : new[] { arg ?? (ps[0].HasDefaultValue ? ps[0].DefaultValue : null) };
            return m.Invoke(m.IsStatic ? null : target, args);
        }

        internal static void InvokeAssetMessage(ScriptableObject target, string name)
        {
            for (Type t = target.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    Guard(() => m.Invoke(target, null));
                    return;
                }
            }
        }

        internal static bool InvokeMessage(MonoBehaviour target, string name, object arg)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null)
            {
                return false;
            }
            try
            {
                object result = InvokeMethod(target, name, arg);
                if (result is IEnumerator routine && target.gameObject.activeInHierarchy)
                {
                    StartCoroutine(target, routine, null);
                }
            }
            catch (Exception e)
            {
                ReportException(e);
            }
            return true;
        }

        private static void CallOnActive(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.Started || !mb.isActiveAndEnabled)
                {
                    continue;
                }
                if (FindMethod(mb.GetType(), message) != null)
                {
                    InvokeMessage(mb, message, null);
                }
            }
        }

        /// <summary>Sends an engine message (e.g. OnApplicationQuit, OnApplicationPause) to every active behaviour.</summary>
        public static void Broadcast(string message, object arg = null)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.destroyed && mb.isActiveAndEnabled)
                {
                    InvokeMessage(mb, message, arg);
                }
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                // As in the engine, a script destroyed before its first frame (a duplicate that destroys itself in Awake) gets no Start and no Update.
                if (!mb.Started && !mb.destroyed && mb.isActiveAndEnabled && !DestroyedThisFrame(mb))
                {
                    mb.Started = true;
                    InvokeMessage(mb, "Start", null);
                }
            }
        }

        // ---- activation ----

        internal static void OnComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                if (mb.gameObject.activeInHierarchy)
                {
                    AwakeAndEnable(mb);
                }
            }
            else if (c is Behaviour b && c.gameObject.activeInHierarchy && b.enabled)
            {
                (c as IEngineCallbacks)?.OnEnabledByEngine();
            }
        }

        private static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (!mb.Awoken)
            {
                mb.Awoken = true;
                InvokeMessage(mb, "Awake", null);
            }
            if (!mb.destroyed && mb.enabled && !mb.OnEnableCalled && mb.gameObject.activeInHierarchy)
            {
                mb.OnEnableCalled = true;
                InvokeMessage(mb, "OnEnable", null);
            }
        }

        internal static void ActivateHierarchy(GameObject go)
        {
            foreach (GameObject g in go.EnumerateHierarchy(false).ToArray())
            {
                foreach (Component c in g.ComponentList.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        AwakeAndEnable(mb);
                    }
                    else if (c is IEngineCallbacks cb && c is Behaviour b && b.enabled)
                    {
                        cb.OnEnabledByEngine();
                    }
                }
            }
        }

        internal static void DeactivateHierarchy(GameObject go)
        {
            foreach (GameObject g in EnumerateAll(go).ToArray())
            {
                foreach (Component c in g.ComponentList.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        StopAllCoroutines(mb);
                        if (mb.OnEnableCalled)
                        {
                            mb.OnEnableCalled = false;
                            InvokeMessage(mb, "OnDisable", null);
                        }
                    }
                    else if (c is IEngineCallbacks cb)
                    {
                        cb.OnDisabledByEngine();
                    }
                }
            }
        }

        private static IEnumerable<GameObject> EnumerateAll(GameObject go)
        {
            yield return go;
            foreach (Transform child in go.transform.ChildList.ToArray())
            {
                foreach (GameObject g in EnumerateAll(child.gameObject))
                {
                    yield return g;
                }
            }
        }

        internal static void OnBehaviourEnabledChanged(Behaviour b, bool enabled)
        {
            if (b.gameObject == null || !b.gameObject.activeInHierarchy)
            {
                return;
            }
            if (b is MonoBehaviour mb)
            {
                if (enabled)
                {
                    AwakeAndEnable(mb);
                }
                else if (mb.OnEnableCalled)
                {
                    mb.OnEnableCalled = false;
                    InvokeMessage(mb, "OnDisable", null);
                }
            }
            else if (b is IEngineCallbacks cb)
            {
                if (enabled)
                {
                    cb.OnEnabledByEngine();
                }
                else
                {
                    cb.OnDisabledByEngine();
                }
            }
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            destroyQueue.Add(new DelayedDestroy { Target = obj, Due = Time.time + Mathf.Max(0f, delay) });
        }

        private static bool DestroyedThisFrame(MonoBehaviour mb) =>
            destroyQueue.Any(d => d.Due <= Time.time && (d.Target == (Object)mb || d.Target is GameObject go && mb.transform.IsChildOf(go.transform)));

        private static void RunDestroyQueue()
        {
            foreach (DelayedDestroy d in destroyQueue.ToArray())
            {
                if (d.Due <= Time.time)
                {
                    destroyQueue.Remove(d);
                    if (!Object.IsNull(d.Target))
                    {
                        DestroyNow(d.Target);
                    }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                // Destroying a Transform does nothing here and reports nothing; Unity also refuses
                // to destroy a Transform, but it logs an error telling the caller to destroy the
                // GameObject instead.
                case Transform _:
                    break;
                case Component c:
                    DestroyComponent(c, true);
                    break;
                default:
                    obj.OnDestroyNow();
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed)
            {
                return;
            }
            if (go.activeInHierarchy)
            {
                DeactivateHierarchy(go);
            }
            foreach (Transform child in go.transform.ChildList.ToArray())
            {
                DestroyGameObject(child.gameObject);
            }
            foreach (Component c in go.ComponentList.ToArray())
            {
                DestroyComponent(c, false);
            }
            go.transform.DetachForDestroy();
            go.OnDestroyNow();
            lock (gameObjects)
            {
                gameObjects.Remove(go);
            }
        }

        private static void DestroyComponent(Component c, bool single)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                CancelInvoke(mb, null);
                if (single && mb.OnEnableCalled)
                {
                    mb.OnEnableCalled = false;
                    InvokeMessage(mb, "OnDisable", null);
                }
                if (mb.Awoken)
                {
                    InvokeMessage(mb, "OnDestroy", null);
                }
                behaviours.Remove(mb);
            }
            else if (single && c is IEngineCallbacks cb)
            {
                cb.OnDisabledByEngine();
            }
            c.OnDestroyNow();
            if (single)
            {
                c.gameObject.ComponentList.Remove(c);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            CoroutineState state = new CoroutineState { Owner = owner, Handle = new Coroutine(), Root = routine, MethodName = methodName };
            state.Stack.Push(routine);
            coroutines.Add(state);
            Advance(state);
            return state.Handle;
        }

        private static void Advance(CoroutineState state)
        {
            while (!state.Done)
            {
                if (state.Owner.destroyed)
                {
                    Finish(state);
                    return;
                }
                IEnumerator top = state.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    ReportException(e);
                    Finish(state);
                    return;
                }
                if (state.Done)
                {
                    return;
                }
                if (!moved)
                {
                    state.Stack.Pop();
                    if (state.Stack.Count == 0)
                    {
                        Finish(state);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    state.Stack.Push(nested);
                    continue;
                }
                state.Waiting = current;
                if (current is WaitForSeconds wfs)
                {
                    state.ResumeTime = Time.time + wfs.Seconds;
                }
                return;
            }
        }

        private static void Finish(CoroutineState state)
        {
            state.Done = true;
            state.Handle.Finished = true;
            coroutines.Remove(state);
        }

        private static bool IsReady(CoroutineState state, Type phase)
        {
            object w = state.Waiting;
            if (phase == typeof(WaitForFixedUpdate))
            {
                return w is WaitForFixedUpdate;
            }
            if (phase == typeof(WaitForEndOfFrame))
            {
                return w is WaitForEndOfFrame;
            }
            switch (w)
            {
                case null:
                    return true;
                case WaitForFixedUpdate _:
                case WaitForEndOfFrame _:
                    return false;
                case WaitForSeconds _:
                    return Time.time >= state.ResumeTime;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                case Coroutine other:
                    return other.Finished;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        private static void ResumeCoroutines(Type phase)
        {
            foreach (CoroutineState state in coroutines.ToArray())
            {
                if (state.Done)
                {
                    continue;
                }
                bool ready;
                try
                {
                    ready = IsReady(state, phase);
                }
                catch (Exception e)
                {
                    ReportException(e);
                    Finish(state);
                    continue;
                }
                if (ready)
                {
                    Advance(state);
                }
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine handle)
        {
            foreach (CoroutineState s in coroutines.Where(s => s.Owner == (object)owner && s.Handle == handle).ToArray())
            {
                Finish(s);
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (CoroutineState s in coroutines.Where(s => s.Owner == (object)owner && s.Root == routine).ToArray())
            {
                Finish(s);
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, string methodName)
        {
            foreach (CoroutineState s in coroutines.Where(s => s.Owner == (object)owner && s.MethodName == methodName).ToArray())
            {
                Finish(s);
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (CoroutineState s in coroutines.Where(s => s.Owner == (object)owner).ToArray())
            {
                Finish(s);
            }
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            invokes.Add(new InvokeState { Owner = owner, Method = method, Due = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            invokes.RemoveAll(i => i.Owner == (object)owner && (method == null || i.Method == method));
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            invokes.Any(i => i.Owner == (object)owner && (method == null || i.Method == method));

        private static void RunInvokes()
        {
            foreach (InvokeState inv in invokes.ToArray())
            {
                if (inv.Due > Time.time || !invokes.Contains(inv))
                {
                    continue;
                }
                if (inv.Owner.destroyed)
                {
                    invokes.Remove(inv);
                    continue;
                }
                if (inv.Repeat > 0f)
                {
                    inv.Due += inv.Repeat;
                }
                else
                {
                    invokes.Remove(inv);
                }
                if (inv.Owner.isActiveAndEnabled || inv.Repeat <= 0f)
                {
                    InvokeMessage(inv.Owner, inv.Method, null);
                }
            }
        }

        // ---- async operations ----

        internal static void TrackAsyncOperation(AsyncOperation op)
        {
            asyncOperations.Add(op);
        }

        private static void PollAsyncOperations()
        {
            foreach (AsyncOperation op in asyncOperations.ToArray())
            {
                if (op.isDone)
                {
                    asyncOperations.Remove(op);
                    op.FireCompleted();
                }
            }
        }
    }

    /// <summary>Engine components that are not scripts but react to being enabled or disabled (stand-in internal).</summary>
    internal interface IEngineCallbacks
    {
        void OnEnabledByEngine();

        void OnDisabledByEngine();
    }
}
