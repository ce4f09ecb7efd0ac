// Stand-in of the Unity engine: Time, advanced by the frame loop (EngineLoop.Step).
namespace UnityEngine
{
    public static class Time
    {
        private static double gameTime;
        private static double unscaledGameTime;
        private static float scale = 1f;

        public static float time => InFixedStep ? fixedTime : (float)gameTime;

        public static double timeAsDouble => gameTime;

        public static float unscaledTime => (float)unscaledGameTime;

        public static double unscaledTimeAsDouble => unscaledGameTime;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// Equals deltaTime here, with no smoothing, unlike Unity's smoothed value.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedTime => (float)gameTime;

        /// <summary>
        /// AdvanceFrame never caps dt with this, unlike Unity, where it bounds deltaTime.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        public static float realtimeSinceStartup => (float)EngineLoop.RealtimeSeconds;

        public static double realtimeSinceStartupAsDouble => EngineLoop.RealtimeSeconds;

        public static float timeSinceLevelLoad => (float)(gameTime - LevelLoadTime);

        public static int frameCount { get; private set; }

        internal static double LevelLoadTime;

        internal static bool InFixedStep;

        public static float timeScale
        {
            get { return scale; }
            set { scale = Mathf.Max(0f, value); }
        }

        internal static void AdvanceFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * scale;
            unscaledGameTime += dt;
            gameTime += dt * scale;
        }
    }
}
