using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car's targets are set by its own systems (a train follows its rails, a wagon the car ahead).
    /// </summary>
    public struct TrafficCustomTargetingTag : IComponentData
    {
    }
}
