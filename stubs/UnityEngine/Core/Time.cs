// Stand-in for Unity's Time: simulated clocks advanced by EngineLoop.Step (scaled and unscaled).
namespace UnityEngine
{
    public static class Time
    {
        internal static double t, unscaledT, fixedT;
        internal static float dt, unscaledDt, fixedDt = 0.02f, scale = 1f;
        internal static int frames;
        internal static bool inFixedStep;

        public static float time => (float)(inFixedStep ? fixedT : t);
        public static float deltaTime => inFixedStep ? fixedDt : dt;
        public static float unscaledTime => (float)unscaledT;
        public static float unscaledDeltaTime => unscaledDt;
        public static float fixedDeltaTime { get => fixedDt; set => fixedDt = value > 0.0001f ? value : 0.0001f; }
        public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }
        public static int frameCount => frames;
        /// <summary>
        /// Reads the simulated unscaled clock, which stays fixed within a frame; Unity's
        /// realtimeSinceStartup reads real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledT;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float captureDeltaTime { get; set; }

        internal static void Reset()
        {
            t = unscaledT = fixedT = 0;
            dt = unscaledDt = 0f;
            fixedDt = 0.02f; scale = 1f; frames = 0; inFixedStep = false;
            maximumDeltaTime = 1f / 3f; captureDeltaTime = 0f;
        }
    }
}
