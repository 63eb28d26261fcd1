/*
 * Tests whether a world point falls inside a camera's view by projecting it with a view-projection
 * matrix.
 */
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public static class CullUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool InViewOfCamera(Matrix4x4 vpMatrix, float3 wp, float viewPortOffset = 0f)
        {
            var castedPos = vpMatrix.MultiplyPoint(wp);
            // Shifting by one and halving maps clip space from -1..1 to 0..1, so x = -1 becomes 0
            // and x = 1 becomes 1.
            castedPos += Vector3.one;
            castedPos /= 2;

            // viewPortOffset widens the x and y bounds; an offset of 0.1 accepts values from -0.1
            // to 1.1. Depth must lie strictly between 0 and 1.
            return (castedPos.x >= 0f - viewPortOffset) && (castedPos.x <= 1f + viewPortOffset)
                && (castedPos.y >= 0f - viewPortOffset) && (castedPos.y <= 1f + viewPortOffset)
                && (castedPos.z > 0f && castedPos.z < 1f);
        }
    }
}
