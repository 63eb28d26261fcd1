/*
 * Ordered buffer of node entities with zero in-chunk capacity, so elements live on the heap.
 */
using Unity.Entities;
using Entity = Unity.Entities.Entity;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [InternalBufferCapacity(0)]
    public struct NodeSequenceElement : IBufferElementData
    {
        public Entity Entity;
    }
}
