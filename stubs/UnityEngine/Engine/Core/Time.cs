// Part of the stand-in for the Unity engine: Time, advanced by the player loop (EngineLoop.RunFrame). The host's frames
// are the only clock, so real time is the unscaled time they add up to: a run takes as long as the host says.
namespace UnityEngine
{
    public static class Time
    {
        static double s_time, s_unscaledTime;

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_unscaledTime;
        public static double realtimeSinceStartupAsDouble => s_unscaledTime;

        internal static void Advance(float unscaledDelta)
        {
            frameCount++;
            unscaledDeltaTime = unscaledDelta;
            deltaTime = unscaledDelta * timeScale;
            s_unscaledTime += unscaledDelta;
            s_time += deltaTime;
        }
    }
}
