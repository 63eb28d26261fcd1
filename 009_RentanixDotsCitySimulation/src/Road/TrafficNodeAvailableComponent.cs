/*
 * Single flag recording whether a traffic node is available.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct TrafficNodeAvailableComponent : IComponentData, IQueryTypeParameter
    {
        public bool IsAvailable;
    }
}
