using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// How many vehicles drive the route now.
    /// </summary>
    public struct TrafficPublicRouteCapacityComponent : IComponentData
    {
        public int CurrentVehicleCount;
    }
}
