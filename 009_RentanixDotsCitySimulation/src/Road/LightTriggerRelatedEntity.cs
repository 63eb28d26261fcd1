/*
 * Buffer of light entities related to a trigger. One element fits inside the chunk before the
 * buffer moves to the heap.
 */
using Unity.Entities;
using IBufferElementData = Unity.Entities.IBufferElementData;

namespace Rentanix.DotsCity.Simulation.Road
{
    [InternalBufferCapacity(1)]
    public struct LightTriggerRelatedEntity : IBufferElementData
    {
        public Entity LightEntity;
    }
}
