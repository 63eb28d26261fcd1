/*
 * Binds an entity to one trigger entity.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct LightTriggerBinding : IComponentData, IQueryTypeParameter
    {
        public Entity TriggerEntity;
    }
}
