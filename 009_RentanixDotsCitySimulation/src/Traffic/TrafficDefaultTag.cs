using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while the car drives freely, choosing its next path at random.
    /// </summary>
    public struct TrafficDefaultTag : IComponentData, IEnableableComponent
    {
    }
}
