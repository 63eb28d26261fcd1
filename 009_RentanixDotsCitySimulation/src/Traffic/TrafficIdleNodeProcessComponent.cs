using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Added to a car that reaches an idle point (TrafficTargetUtils); no system reads it yet.
    /// </summary>
    public struct TrafficIdleNodeProcessComponent : IComponentData
    {
    }
}
