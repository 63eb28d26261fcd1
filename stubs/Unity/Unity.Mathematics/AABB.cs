// Stand-in for Unity.Mathematics (Unity Entities package): just what this project calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct AABB
    {
        public float3 Center;
        public float3 Extents;

        /// <summary>Squared distance from the point to the box; zero inside it.</summary>
        public float DistanceSq(float3 point)
        {
            return math.lengthsq(math.max(math.abs(point - Center), Extents) - Extents);
        }
    }
}
