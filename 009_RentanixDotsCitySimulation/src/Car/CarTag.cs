using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The entity is a car (the player's car, PlayerCarHybridComponent).
    /// </summary>
    public struct CarTag : IComponentData
    {
    }
}
