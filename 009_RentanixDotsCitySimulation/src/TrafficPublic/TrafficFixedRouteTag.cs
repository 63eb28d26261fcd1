using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// Enabled while the car follows a fixed route instead of driving freely.
    /// </summary>
    public struct TrafficFixedRouteTag : IComponentData, IEnableableComponent
    {
    }
}
