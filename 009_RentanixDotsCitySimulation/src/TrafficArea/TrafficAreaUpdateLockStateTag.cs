using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// Enabled when the area's entry queue changed, so TrafficAreaLockSystem locks or unlocks its enter nodes.
    /// </summary>
    public struct TrafficAreaUpdateLockStateTag : IComponentData, IEnableableComponent
    {
    }
}
