/*
 * Buffer of traffic node entities listed for a segment, stored outside the chunk.
 */
using Unity.Entities;
using Entity = Unity.Entities.Entity;

namespace Rentanix.DotsCity.Simulation.Road
{
    [InternalBufferCapacity(0)]
    public struct SegmentTrafficNodeData : IBufferElementData
    {
        public Entity Entity;
    }
}
