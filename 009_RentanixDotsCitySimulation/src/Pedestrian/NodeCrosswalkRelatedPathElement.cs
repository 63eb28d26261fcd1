/*
 * Buffer of path indices for a crosswalk node, stored outside the chunk.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [InternalBufferCapacity(0)]
    public struct NodeCrosswalkRelatedPathElement : IBufferElementData
    {
        public int PathIndex;
    }
}
