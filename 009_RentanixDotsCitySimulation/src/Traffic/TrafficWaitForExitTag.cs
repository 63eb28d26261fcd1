using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A car inside a traffic area that waits for its turn to leave.
    /// </summary>
    public struct TrafficWaitForExitTag : IComponentData
    {
    }
}
