/*
 * Buffer of pedestrian node entities listed for a segment, kept outside the chunk.
 */
using Unity.Entities;
using Entity = Unity.Entities.Entity;
using IBufferElementData = Unity.Entities.IBufferElementData;

namespace Rentanix.DotsCity.Simulation.Road
{
    [InternalBufferCapacity(0)]
    public struct SegmentPedestrianNodeData : IBufferElementData
    {
        public Entity Entity;
    }
}
