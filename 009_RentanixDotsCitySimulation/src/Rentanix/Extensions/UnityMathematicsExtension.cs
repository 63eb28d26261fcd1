using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.Extensions
{
    public static class UnityMathematicsExtension
    {
        /// <summary>
        /// A generator seeded from the time, the entity and a salt, so entities and calls differ.
        /// </summary>
        public static Random GetRandomGen(float time, Entity entity, int salt)
        {
            return new Random(GetSeed(time, entity.Index, salt));
        }

        /// <summary>
        /// A generator seeded from the time and an index.
        /// </summary>
        public static Random GetRandomGen(this float time, int index)
        {
            return new Random(GetSeed(time, index, 0));
        }

        /// <summary>
        /// A value between range.x and range.y drawn from the time and an index.
        /// </summary>
        public static float GetRandomValue(this float2 range, float time, int index)
        {
            return GetRandomGen(time, index).NextFloat(range.x, range.y);
        }

        /// <summary>
        /// The point on the ground plane: Y set to zero.
        /// </summary>
        public static float3 Flat(this float3 vector)
        {
            return new float3(vector.x, 0, vector.z);
        }

        /// <summary>
        /// A non-zero seed from the time, an index and a salt.
        /// </summary>
        public static uint GetSeed(float time, int index, int salt)
        {
            var seed = (uint)(index + 1) * 0x9E3779B9u ^ (uint)(salt + 1) * 0x85EBCA6Bu ^ (uint)(time * 1000);
            return seed == 0 ? 1u : seed;
        }
    }
}
