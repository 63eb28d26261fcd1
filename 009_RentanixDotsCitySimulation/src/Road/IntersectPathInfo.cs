using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// LocalNodeIndex is a byte, so valid values are 0..255.
    /// </summary>
    public struct IntersectPathInfo
    {
        /// <summary>
        /// Nearest intersection path index. Used as well in baking for mono lane list fetching.
        /// </summary>
        public int IntersectedPathIndex;

        /// <summary>
        /// Intersection position.
        /// </summary>
        public float3 IntersectPosition;

        /// <summary>
        /// <see cref="LocalNodeIndex"/> constans.
        /// </summary>
        public byte LocalNodeIndex;
    }
}
