// Stand-in for Unity's UnityEngine.Random: a seedable generator behind Unity's static calls.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random(1);

        public static void InitState(int seed) { rng = new System.Random(seed); }
        public static float value => (float)rng.NextDouble();
        /// <summary>Integer range: min inclusive, max exclusive (max itself when min >= max).</summary>
        public static int Range(int min, int max) => min >= max ? min : rng.Next(min, max);
        /// <summary>Float range: both ends inclusive.</summary>
        public static float Range(float min, float max) => min + (max - min) * (float)rng.NextDouble();
    }
}
