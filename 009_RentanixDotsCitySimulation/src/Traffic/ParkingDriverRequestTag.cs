using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The parked car waits for a driver to get in.
    /// </summary>
    public struct ParkingDriverRequestTag : IComponentData
    {
    }
}
