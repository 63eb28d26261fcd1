/*
 * Stores one float per entity, named as a squared distance to its destination.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct DestinationDistanceComponent : IComponentData, IQueryTypeParameter
    {
        public float DestinationDistanceSQ;
    }
}
