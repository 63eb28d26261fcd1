using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// How many passengers the vehicle takes and how many places are still free.
    /// </summary>
    public struct CarCapacityComponent : IComponentData
    {
        public int MaxCapacity;
        public int AvailableCapacity;
    }
}
