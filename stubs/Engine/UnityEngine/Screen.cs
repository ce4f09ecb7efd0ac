// Stand-in of the Unity engine: Screen, Cursor, QualitySettings, SystemInfo and the input enums.
// There is no display and no device: a fixed 1920x1080 screen, nothing is pressed.
using System;

namespace UnityEngine
{
    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
        public RefreshRate refreshRateRatio;
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0d : (double)numerator / denominator;
    }

    public static class Screen
    {
        /// <summary>
        /// Screen width and height can be set here and start at 1920 by 1080, while Unity's
        /// Screen.width and Screen.height are read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;

        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static float dpi => 96f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }

        public static int maximumLODLevel { get; set; }

        public static int globalTextureMipmapLimit { get; set; }

        public static int antiAliasing { get; set; }

        public static AnisotropicFiltering anisotropicFiltering { get; set; }
    }

    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public static class SystemInfo
    {
        public static string deviceModel => "Stand-in PC";

        public static string deviceName => Environment.MachineName;

        /// <summary>
        /// This id comes from the TS_DEVICE_ID environment variable or the machine name, while
        /// Unity derives deviceUniqueIdentifier from the device's hardware.
        /// </summary>
        public static string deviceUniqueIdentifier =>
            Environment.GetEnvironmentVariable("TS_DEVICE_ID") ?? ("standin-" + Environment.MachineName.ToLowerInvariant());

        public static float batteryLevel => -1f;

        public static int systemMemorySize => 8192;

        public static int graphicsMemorySize => 2048;

        public static bool supportsAsyncGPUReadback => false;

        public static int processorCount => Environment.ProcessorCount;

        public static string operatingSystem => Environment.OSVersion.ToString();
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54,
        B = 98, E = 101, G = 103, M = 109, O = 111, P = 112, Q = 113, T = 116, F6 = 287, F10 = 291, Mouse0 = 323,
        Space = 32, R = 114, LeftShift = 304, LeftControl = 306,
        Escape = 27, Alpha0 = 48, Alpha9 = 57, A = 97, Z = 122, F1 = 282, F12 = 293
    }
}
