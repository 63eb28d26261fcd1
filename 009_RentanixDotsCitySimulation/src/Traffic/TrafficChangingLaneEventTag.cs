using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while the car changes lane.
    /// </summary>
    public struct TrafficChangingLaneEventTag : IComponentData, IEnableableComponent
    {
    }
}
