using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The player drives this car.
    /// </summary>
    public struct TrafficPlayerControlTag : IComponentData
    {
    }
}
