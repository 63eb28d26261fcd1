// Stand-in for Unity.Mathematics (Unity Entities package): just what this project calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct MinMaxAABB
    {
        public float3 Min;
        public float3 Max;

        public static implicit operator AABB(MinMaxAABB b) => new AABB { Center = (b.Min + b.Max) * 0.5f, Extents = (b.Max - b.Min) * 0.5f };
    }
}
