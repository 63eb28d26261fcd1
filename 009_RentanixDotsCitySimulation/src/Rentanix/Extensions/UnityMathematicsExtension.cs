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
            var seed = (uint)(entity.Index + 1) * 0x9E3779B9u ^ (uint)(salt + 1) * 0x85EBCA6Bu ^ (uint)(time * 1000);
            return new Random(seed == 0 ? 1u : seed);
        }
    }
}
