using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Enabled while the car waits for its hull GameObject of the given entity type.
    /// </summary>
    public struct CarLoadHullTag : IComponentData, IEnableableComponent
    {
        public EntityType TrafficEntityType;
    }
}
