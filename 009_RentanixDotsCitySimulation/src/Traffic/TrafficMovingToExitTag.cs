using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while a car leaves its traffic area.
    /// </summary>
    public struct TrafficMovingToExitTag : IComponentData, IEnableableComponent
    {
    }
}
