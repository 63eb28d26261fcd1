using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while the car is moved by its own movement system (a train, an alignment) instead of the lane movement.
    /// </summary>
    public struct TrafficCustomMovementTag : IComponentData, IEnableableComponent
    {
    }
}
