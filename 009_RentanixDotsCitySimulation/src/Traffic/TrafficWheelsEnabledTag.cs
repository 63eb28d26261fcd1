using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while the wheels of the car are handled.
    /// </summary>
    public struct TrafficWheelsEnabledTag : IComponentData, IEnableableComponent
    {
    }
}
