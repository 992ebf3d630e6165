// Stand-in for Unity's UnityEngine.Random (System.Random underneath).
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random _rng = new System.Random();

        public static float value => (float)_rng.NextDouble();
        /// <summary>
        /// maxInclusive is never returned here because NextDouble stays below 1, unlike Unity,
        /// whose float Range can return its maximum.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
    }
}
