using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Enabled while vehicles may use the lane node.
    /// </summary>
    public struct TrafficNodeAvailableTag : IComponentData, IEnableableComponent
    {
    }
}
