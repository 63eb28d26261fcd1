using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The car's model: the ID of its entry in the vehicle collection.
    /// </summary>
    public struct CarModelComponent : IComponentData
    {
        public int Value;
    }
}
