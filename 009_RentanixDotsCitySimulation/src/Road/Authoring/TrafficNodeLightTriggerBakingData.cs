/*
 * Baking-only trigger setup: a source light entity, a native array of target light entities, and
 * the trigger distance.
 */
using Unity.Collections;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;
using TemporaryBakingTypeAttribute = Unity.Entities.TemporaryBakingTypeAttribute;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [TemporaryBakingType]
    public struct TrafficNodeLightTriggerBakingData : IComponentData, IQueryTypeParameter
    {
        public Entity SourceLightEntity;
        public NativeArray<Entity> TargetLightEntities;
        public float TriggerDistance;
    }
}
