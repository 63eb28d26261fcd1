using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while TrafficStateComponent holds any idle reason.
    /// </summary>
    public struct TrafficIdleTag : IComponentData, IEnableableComponent
    {
    }
}
