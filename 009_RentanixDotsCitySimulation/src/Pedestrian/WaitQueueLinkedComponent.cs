/*
 * Links an entity to a queue node entity. As cleanup data, it stays after the entity is destroyed
 * until a system removes it.
 */
using Unity.Entities;
using ICleanupComponentData = Unity.Entities.ICleanupComponentData;
using IComponentData = Unity.Entities.IComponentData;
using Entity = Unity.Entities.Entity;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct WaitQueueLinkedComponent : IComponentData, ICleanupComponentData, IQueryTypeParameter
    {
        public Entity NodeEntity;
    }
}
