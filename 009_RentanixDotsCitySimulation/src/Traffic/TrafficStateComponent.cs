using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The reasons the car idles; none means it drives.
    /// </summary>
    public struct TrafficStateComponent : IComponentData
    {
        public TrafficIdleState TrafficIdleState;
    }
}
