using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Train
{
    /// <summary>
    /// A train with mono physics whose wagons are still to be placed behind it.
    /// </summary>
    public struct TrainWagonMonoInitTag : IComponentData
    {
    }
}
