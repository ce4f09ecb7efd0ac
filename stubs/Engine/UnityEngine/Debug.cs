// Stand-in of the Unity engine: Debug. Log lines go to the console and to
// Application.logMessageReceived(Threaded); drawing calls draw nothing.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Lowest log type written to the console (stand-in setting TS_LOG_LEVEL: error, warning or log).</summary>
        private static readonly LogType ConsoleLevel = ReadLevel();

        /// <summary>
        /// Fixed at true in this stub; Unity gives true only in the editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => true;

        private static LogType ReadLevel()
        {
            switch ((Environment.GetEnvironmentVariable("TS_LOG_LEVEL") ?? "log").ToLowerInvariant())
            {
                case "error":
                    return LogType.Error;
                case "warning":
                    return LogType.Warning;
                default:
                    return LogType.Log;
            }
        }

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            bool show = type == LogType.Exception || type == LogType.Error || type == LogType.Assert
                || (type == LogType.Warning && ConsoleLevel != LogType.Error) || ConsoleLevel == LogType.Log;
            if (show)
            {
                string prefix = type == LogType.Log ? "" : "[" + type + "] ";
                lock (typeof(Debug))
                {
                    Console.WriteLine(prefix + text);
                }
            }
            Application.RaiseLog(text, stackTrace ?? "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);

        /// <summary>
        /// The context object is dropped here and in the other overloads that take one; Unity uses
        /// it to highlight that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);

        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);

        public static void LogWarning(object message) => Write(LogType.Warning, message, null);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);

        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);

        public static void LogError(object message) => Write(LogType.Error, message, null);

        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);

        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);

        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.GetType().Name + ": " + exception?.Message, exception?.StackTrace);

        public static void LogException(Exception exception, Object context) => LogException(exception);

        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true)
        {
        }
    }
}
