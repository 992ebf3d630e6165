// Stand-in for Unity's UnityEngine.Time (advanced by StandInEngine.Frame; realtime is the sum of unscaled frame times).
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            // Not capped by a maximum delta time, unlike Unity's deltaTime.
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}
