using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Train
{
    /// <summary>
    /// A train whose wagons are still to be placed behind it.
    /// </summary>
    public struct TrainWagonInitTag : IComponentData
    {
    }
}
