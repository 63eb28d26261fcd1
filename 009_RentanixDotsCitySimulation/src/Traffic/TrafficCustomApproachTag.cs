using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car's approach speed is set by its own systems instead of the approach to the path end.
    /// </summary>
    public struct TrafficCustomApproachTag : IComponentData
    {
    }
}
