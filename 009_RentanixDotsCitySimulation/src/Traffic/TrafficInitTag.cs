using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled from spawn until the car has a route ahead and a waypoint.
    /// </summary>
    public struct TrafficInitTag : IComponentData, IEnableableComponent
    {
    }
}
