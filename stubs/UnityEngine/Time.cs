// Stand-in for Unity's UnityEngine.Time (advanced by StandInEngine.Frame).
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time - _levelLoadTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        static float _levelLoadTime;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            time += deltaTime;
            frameCount++;
        }

        internal static void LevelLoaded() => _levelLoadTime = time;

        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = realtimeSinceStartup = _levelLoadTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}
