// Stand-in for the Unity engine (UnityEngine): the engine's random numbers.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random();

        public static void InitState(int seed) { s_Random = new System.Random(seed); }
        /// <summary>
        /// NextDouble excludes 1, so value and float Range never reach their maximum here, while
        /// Unity's range includes it.
        /// </summary>
        public static float value => (float)s_Random.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_Random.Next(minInclusive, maxExclusive);
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = value * 2f * Mathf.PI, r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }
        public static Quaternion rotation => Quaternion.Normalize(new Quaternion(Gauss(), Gauss(), Gauss(), Gauss()));
        static float Gauss() => Mathf.Sqrt(-2f * Mathf.Log(1f - value)) * Mathf.Cos(2f * Mathf.PI * value);
    }
}
