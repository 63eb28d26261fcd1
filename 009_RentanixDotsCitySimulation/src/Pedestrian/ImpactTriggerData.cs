/*
 * Holds an impact trigger's duration together with the time at which the trigger ends.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct ImpactTriggerData : IComponentData, IQueryTypeParameter
    {
        public float Duration;
        public float EndTime;
    }
}
