/*
 * Describes a trigger area by its position, a squared trigger distance, and an area type that is
 * either default or fear point.
 */
using Unity.Entities;
using Unity.Mathematics;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public enum TriggerAreaType
    {
        /// <summary>
        /// Default trigger area.
        /// </summary>
        Default,
        /// <summary>
        /// Fear trigger area.
        /// </summary>
        FearPointTrigger
    }

    public struct TriggerComponent : IComponentData, IQueryTypeParameter
    {
        public float3 Position;
        public float TriggerDistanceSQ;
        public TriggerAreaType TriggerAreaType;
    }
}
