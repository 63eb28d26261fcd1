using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car has reached an idle node and waits there.
    /// </summary>
    public struct TrafficIdleNodeProcessComponent : IComponentData
    {
    }
}
