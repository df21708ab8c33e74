// Stand-in for Unity's UnityEngine.Random: a generator with a fixed seed behind Unity's static calls.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random rng = new System.Random(1);

        public static float value => (float)rng.NextDouble();
        /// <summary>Integer range: min inclusive, max exclusive (max itself when min >= max).</summary>
        public static int Range(int min, int max) => min >= max ? min : rng.Next(min, max);
        /// <summary>Float range: both ends inclusive.</summary>
        public static float Range(float min, float max) => min + (max - min) * (float)rng.NextDouble();

        /// <summary>Uniform point in the unit ball (rejection sampling).</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        /// <summary>Uniform point on the unit sphere.</summary>
        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = insideUnitSphere;
                    float m = v.magnitude;
                    if (m > 1e-4f) return v / m;
                }
            }
        }

        /// <summary>Uniformly distributed rotation (Shoemake's method).</summary>
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
            }
        }
    }
}
