// Stand-in for UnityEngine.Time (Unity engine): the clock that PlayerLoopHost.RunFrame advances.
namespace UnityEngine
{
    public static class Time
    {
        internal static double timeAsDouble;
        internal static double unscaledTimeAsDouble;
        internal static double fixedTimeAsDouble;

        public static float time => (float)(inFixedTimeStep ? fixedTimeAsDouble : timeAsDouble);
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }

        internal static void Reset()
        {
            timeAsDouble = unscaledTimeAsDouble = fixedTimeAsDouble = 0;
            deltaTime = unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
            timeScale = 1f;
            frameCount = 0;
            inFixedTimeStep = false;
        }
    }
}
