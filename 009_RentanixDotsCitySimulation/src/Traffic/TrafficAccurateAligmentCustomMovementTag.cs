using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car aligns itself with the node it reached before it counts as entered.
    /// </summary>
    public struct TrafficAccurateAligmentCustomMovementTag : IComponentData
    {
    }
}
