/*
 * Light trigger state: initialized and passed flags, a squared trigger distance, and the source
 * light entity.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct LightTrigger : IComponentData, IQueryTypeParameter
    {
        public bool Initialized;
        public bool Passed;
        public float TriggerDistanceSQ;
        public Entity SourceLightEntity;
    }
}
