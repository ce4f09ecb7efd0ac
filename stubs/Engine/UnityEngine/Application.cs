// Stand-in of the Unity engine: Application. The host sets batch mode and the platform (a desktop,
// or a phone's, where isMobilePlatform is true); a deep link can be
// delivered with OpenDeepLink (what the OS does when a link opens the app); OpenURL records
// the last URL opened instead of starting a browser.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public enum SystemLanguage { English = 10, Russian = 30, Unknown = 42 }

    public static class Application
    {
        private static string dataDir;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static event Action<string> deepLinkActivated;

        public static event Action quitting;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        /// <summary>True for the dedicated server start (the host sets it).</summary>
        public static bool isBatchMode { get; set; }

        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;

        public static bool isFocused => true;

        /// <summary>The platform the player runs on (the host sets it; a desktop by default).</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        public static string version { get; set; } = "1.0.0";

        public static string unityVersion => "6000.0.0f1";

        public static string productName => "TacticalShooter";

        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.Russian;

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; }

        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        public static string absoluteURL { get; set; } = "";

        /// <summary>The last URL passed to OpenURL (stand-in: no browser is started).</summary>
        public static string LastOpenedUrl { get; private set; }

        public static string persistentDataPath
        {
            get
            {
                if (dataDir == null)
                {
                    dataDir = Environment.GetEnvironmentVariable("TS_DATA_DIR");
                    if (string.IsNullOrEmpty(dataDir))
                    {
                        dataDir = Path.Combine(Path.GetTempPath(), "tallafen-ts");
                    }
                    Directory.CreateDirectory(dataDir);
                }
                return dataDir;
            }
        }

        public static string dataPath => AppContext.BaseDirectory;

        /// <summary>Points persistentDataPath at another folder (stand-in, for tests).</summary>
        public static void SetPersistentDataPath(string path)
        {
            dataDir = path;
            Directory.CreateDirectory(path);
            PlayerPrefs.Reload();
        }

        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
            Debug.Log("[Application] OpenURL " + url);
        }

        /// <summary>Delivers a deep link as the OS does when a link opens the app.</summary>
        public static void OpenDeepLink(string url)
        {
            absoluteURL = url;
            deepLinkActivated?.Invoke(url);
        }

        public static void Quit()
        {
            if (EngineLoop.QuitRequested)
            {
                return;
            }
            EngineLoop.QuitRequested = true;
            EngineLoop.Broadcast("OnApplicationQuit");
            quitting?.Invoke();
            PlayerPrefs.Save();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
