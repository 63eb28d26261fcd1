using Unity.Mathematics;

namespace Rentanix.Extensions
{
    public static class MathUtilMethods
    {
        /// <summary>
        /// A seed derived from seed and value, never 0 (an invalid random seed).
        /// </summary>
        public static uint ModifySeed(this uint seed, int value)
        {
            unchecked
            {
                var hash = (seed * 0x9E3779B9u) ^ ((uint)value * 0x85EBCA6Bu);
                hash ^= hash >> 16;
                return hash == 0 ? 1u : hash;
            }
        }

        /// <summary>
        /// A random seed, never 0 (an invalid random seed).
        /// </summary>
        public static uint GetRandomSeed() => (uint)UnityEngine.Random.Range(1, int.MaxValue);

        /// <summary>
        /// A random point of the box of this size around the centre.
        /// </summary>
        public static UnityEngine.Vector3 RandomPointInBox(this float3 center, UnityEngine.Vector3 size, Random random)
        {
            return center + random.NextFloat3(-0.5f, 0.5f) * (float3)size;
        }

        /// <summary>
        /// A random point in the rectangle of this width (local x) and height (local z) centred on position and turned by rotation.
        /// </summary>
        public static float3 GetRandomPointInRectangle(this Random random, float3 position, quaternion rotation, float width, float height)
        {
            var offset = new float3(random.NextFloat(-0.5f, 0.5f) * width, 0, random.NextFloat(-0.5f, 0.5f) * height);
            return position + math.mul(rotation, offset);
        }
    }
}
