using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while the lane node a free-driving car last passed (its CurrentNode) has a light:
    /// the car drives through a lit crossroad, and TrafficAvoidJamSystem may send it another way.
    /// </summary>
    public struct TrafficAtLightNodeTag : IComponentData, IEnableableComponent
    {
    }
}
