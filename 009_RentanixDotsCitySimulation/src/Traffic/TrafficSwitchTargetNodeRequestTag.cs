using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled when the car reached the end of its path and must take the next one.
    /// </summary>
    public struct TrafficSwitchTargetNodeRequestTag : IComponentData, IEnableableComponent
    {
    }
}
