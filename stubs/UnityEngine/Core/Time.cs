// Stand-in for the Unity engine API (not Unity's code): the clock the frame loop advances by a
// fixed 1/60 s a frame; realtimeSinceStartup follows the frames too, so runs repeat exactly.
namespace UnityEngine
{
    public static class Time
    {
        internal static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_fixedTime;
        internal static bool s_inFixedStep;
        private static float s_timeScale = 1f;

        public static float time => s_inFixedStep ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float realtimeSinceStartup => s_unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        internal static float s_levelLoadTime;

        internal static void Reset()
        {
            s_time = s_deltaTime = s_unscaledTime = s_unscaledDeltaTime = s_fixedTime = s_levelLoadTime = 0f;
            s_inFixedStep = false;
            s_timeScale = 1f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_deltaTime = dt * s_timeScale;
            s_time += s_deltaTime;
        }
    }
}
