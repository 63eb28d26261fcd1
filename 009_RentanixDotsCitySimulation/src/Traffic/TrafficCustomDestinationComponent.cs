using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car drives to a custom point off its lane path (avoidance); the obstacle casts leave
    /// its way as it is.
    /// </summary>
    public struct TrafficCustomDestinationComponent : IComponentData
    {
    }
}
