// Stand-in of the Unity engine: UnityEngine.SceneManagement. There are no scene files: a scene
// is loaded by calling the builder that the host registered for its name in SceneTable, which
// creates the scene's root objects; sceneLoaded then fires as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    internal sealed class SceneData
    {
        private static int nextHandle = 1;

        public SceneData(string name, int buildIndex)
        {
            Name = name;
            BuildIndex = buildIndex;
            Handle = nextHandle++;
        }

        public readonly string Name;
        public readonly int BuildIndex;
        public readonly int Handle;
        public readonly List<GameObject> Roots = new List<GameObject>();
        public bool Loaded;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData Data;

        internal Scene(SceneData data)
        {
            Data = data;
        }

        public string name => Data?.Name;

        public string path => Data == null ? null : "Assets/Scenes/" + Data.Name + ".unity";

        public int buildIndex => Data?.BuildIndex ?? -1;

        public bool isLoaded => Data != null && Data.Loaded;

        public int handle => Data?.Handle ?? 0;

        public int rootCount => Data?.Roots.Count ?? 0;

        public bool IsValid() => Data != null && Data.Loaded;

        public GameObject[] GetRootGameObjects() => Data == null ? new GameObject[0] : Data.Roots.Where(g => !g.destroyed).ToArray();

        public bool Equals(Scene other) => Data == other.Data;

        public override bool Equals(object obj) => obj is Scene s && Equals(s);

        public override int GetHashCode() => handle;

        public static bool operator ==(Scene a, Scene b) => a.Data == b.Data;

        public static bool operator !=(Scene a, Scene b) => a.Data != b.Data;
    }

    /// <summary>The host's scene table (stand-in for the build settings and the scene files): name, build order and builder of each scene.</summary>
    public static class SceneTable
    {
        internal static readonly List<string> Order = new List<string>();
        internal static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>(StringComparer.Ordinal);

        public static void Register(string name, Action builder)
        {
            if (!Builders.ContainsKey(name))
            {
                Order.Add(name);
            }
            Builders[name] = builder;
        }

        public static bool Contains(string name) => Builders.ContainsKey(name);

        public static void Clear()
        {
            Order.Clear();
            Builders.Clear();
        }
    }

    public static class SceneManager
    {
        private sealed class PendingLoad
        {
            public string Name;
            public LoadSceneMode Mode;
            public AsyncOperation Operation;
        }

        private static readonly List<SceneData> loaded = new List<SceneData>();
        private static readonly List<PendingLoad> pending = new List<PendingLoad>();
        private static SceneData active = NewUntitled();
        private static SceneData building;
        internal static readonly SceneData DontDestroyOnLoadScene = new SceneData("DontDestroyOnLoad", -1) { Loaded = true };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        private static SceneData NewUntitled()
        {
            SceneData s = new SceneData("", -1) { Loaded = true };
            loaded.Add(s);
            return s;
        }

        /// <summary>The scene that new GameObjects go into: the scene being built, else the active scene.</summary>
        internal static SceneData ObjectTargetScene => building ?? active;

        public static int sceneCount => loaded.Count;

        public static int sceneCountInBuildSettings => SceneTable.Order.Count;

        public static Scene GetActiveScene() => new Scene(active);

        /// <summary>
        /// A scene that is not loaded gives false here without a log entry.
        /// </summary>
        public static bool SetActiveScene(Scene scene)
        {
            if (scene.Data == null || !scene.Data.Loaded)
            {
                return false;
            }
            Scene previous = new Scene(active);
            active = scene.Data;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneAt(int index) => new Scene(loaded[index]);

        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.Name == name));

        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(loaded.FirstOrDefault(s => s.BuildIndex == buildIndex));

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // Null, a non-root object or a scene with no data is ignored here without a message,
            // whereas Unity reports a non-root object as an error.
            if (go != null && scene.Data != null && go.transform.parent == null)
            {
                go.MoveToScene(scene.Data);
            }
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (Resolve(ref sceneName))
            {
                pending.Add(new PendingLoad { Name = sceneName, Mode = mode });
            }
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Resolve(ref sceneName))
            {
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            pending.Add(new PendingLoad { Name = sceneName, Mode = mode, Operation = op });
            EngineLoop.TrackAsyncOperation(op);
            return op;
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) =>
            LoadSceneAsync(NameOf(sceneBuildIndex), mode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (scene.Data == null || !scene.Data.Loaded)
            {
                return null;
            }
            // The scene is unloaded at once and progress reads 1 before the caller gets the
            // operation, whereas Unity unloads over later frames. Unity also refuses to unload the
            // last loaded scene; here it is unloaded and an empty untitled scene becomes active.
            AsyncOperation op = new AsyncOperation();
            Unload(scene.Data);
            op.ProgressValue = 1f;
            EngineLoop.TrackAsyncOperation(op);
            return op;
        }

        private static string NameOf(int buildIndex) =>
            buildIndex >= 0 && buildIndex < SceneTable.Order.Count ? SceneTable.Order[buildIndex] : "#" + buildIndex;

        private static bool Resolve(ref string sceneName)
        {
            if (sceneName != null && !SceneTable.Contains(sceneName))
            {
                string last = sceneName.Split('/').Last();
                if (SceneTable.Contains(last))
                {
                    sceneName = last;
                }
            }
            if (sceneName == null || !SceneTable.Contains(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return false;
            }
            return true;
        }

        /// <summary>Loads a scene at once (the host's first scene).</summary>
        public static void LoadSceneNow(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (Resolve(ref sceneName))
            {
                Load(sceneName, mode);
            }
        }

        internal static void ProcessPendingLoads()
        {
            foreach (PendingLoad p in pending.ToArray())
            {
                if (p.Operation != null)
                {
                    // Progress jumps straight to 0.9 on the first pass, and the scene is built
                    // whole on a later pass once activation is allowed; Unity loads over several
                    // frames and raises progress gradually.
                    if (p.Operation.ProgressValue < 0.9f)
                    {
                        p.Operation.ProgressValue = 0.9f;
                        continue;
                    }
                    if (!p.Operation.allowSceneActivation)
                    {
                        continue;
                    }
                }
                pending.Remove(p);
                Load(p.Name, p.Mode);
                if (p.Operation != null)
                {
                    p.Operation.ProgressValue = 1f;
                }
            }
        }

        private static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData s in loaded.ToArray())
                {
                    Unload(s);
                }
                // As in the engine, only the loaded scene stays: not the untitled one that stood in meanwhile.
                loaded.Clear();
            }
            SceneData scene = new SceneData(name, SceneTable.Order.IndexOf(name)) { Loaded = true };
            loaded.Add(scene);
            if (mode == LoadSceneMode.Single)
            {
                // Unity raises activeSceneChanged when a Single load makes the new scene active;
                // here the active scene is set without that event, and the same holds when Unload
                // picks a new active scene.
                active = scene;
            }
            SceneData previousBuilding = building;
            building = scene;
            try
            {
                EngineLoop.Guard(SceneTable.Builders[name]);
            }
            finally
            {
                building = previousBuilding;
            }
            Time.LevelLoadTime = Time.timeAsDouble;
            UnityAction<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers != null)
            {
                foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList())
                {
                    EngineLoop.Guard(() => h(new Scene(scene), mode));
                }
            }
        }

        private static void Unload(SceneData scene)
        {
            foreach (GameObject go in scene.Roots.ToArray())
            {
                if (!go.destroyed)
                {
                    EngineLoop.DestroyNow(go);
                }
            }
            scene.Loaded = false;
            loaded.Remove(scene);
            if (active == scene)
            {
                active = loaded.FirstOrDefault() ?? NewUntitled();
            }
            sceneUnloaded?.Invoke(new Scene(scene));
        }

        internal static void ResetScenes()
        {
            // A fresh start of the engine: the objects that listened to scene loads are gone, and so are their handlers.
            sceneLoaded = null;
            pending.Clear();
            loaded.Clear();
            DontDestroyOnLoadScene.Roots.Clear();
            active = NewUntitled();
        }
    }
}
