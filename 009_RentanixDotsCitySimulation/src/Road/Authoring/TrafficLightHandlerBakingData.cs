/*
 * Baking-only link from a traffic light handler to its crossroad entity, removed from the final
 * world.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;
using TemporaryBakingTypeAttribute = Unity.Entities.TemporaryBakingTypeAttribute;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [TemporaryBakingType]
    public struct TrafficLightHandlerBakingData : IComponentData, IQueryTypeParameter
    {
        public Entity CrossroadEntity;
    }
}
