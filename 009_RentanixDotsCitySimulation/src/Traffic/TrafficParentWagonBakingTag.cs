using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Baking: a train parent whose wagons TrafficWagonBakingSystem sets up.
    /// </summary>
    public struct TrafficParentWagonBakingTag : IComponentData
    {
    }
}
