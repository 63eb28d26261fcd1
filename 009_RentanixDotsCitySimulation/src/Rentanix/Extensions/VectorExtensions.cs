using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Rentanix.Extensions
{
    public static class VectorExtensions
    {
        /// <summary>
        /// The point on the ground plane: Y set to zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 Flat(this float3 vector)
        {
            return new float3(vector.x, 0, vector.z);
        }
    }
}
