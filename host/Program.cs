// The start: plays the engine's part for the scripts. It registers the scene table, calls the
// scripts' [RuntimeInitializeOnLoadMethod] methods around the first scene's load, as the engine
// does at start-up, and runs the frame loop.
//   dotnet run --project host -- client [--seconds N]
//   dotnet run --project host -- server [--seconds N]   (batch mode: the dedicated room server)
// TS_PLATFORM=android starts it as on a phone (Application.isMobilePlatform: the touch controls); else a desktop.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TallaFen.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool server = args.Contains("server");
            double seconds = double.MaxValue;
            int i = Array.IndexOf(args, "--seconds");
            if (i >= 0 && i + 1 < args.Length)
            {
                seconds = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
            }
            Start(server);
            EngineLoop.RunRealtime(seconds);
            return 0;
        }

        /// <summary>Does what the engine does at start-up, up to the first frame.</summary>
        public static void Start(bool server)
        {
            Application.isBatchMode = server;
            Application.platform = Environment.GetEnvironmentVariable("TS_PLATFORM") == "android" ? RuntimePlatform.Android : RuntimePlatform.LinuxPlayer;
            EngineLoop.BindMainThread();
            Scenes.Register();
            Assembly scripts = Scenes.ScriptsAssembly;
            CallInitializers(scripts, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadSceneNow(Scenes.FirstScene);
            CallInitializers(scripts, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static void CallInitializers(Assembly scripts, RuntimeInitializeLoadType when)
        {
            MethodInfo[] methods = scripts.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when)
                .ToArray();
            foreach (MethodInfo m in methods)
            {
                EngineLoop.Guard(() => m.Invoke(null, null));
            }
        }
    }
}
