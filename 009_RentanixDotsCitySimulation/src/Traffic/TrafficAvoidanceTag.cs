using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while the car goes round an obstacle.
    /// </summary>
    public struct TrafficAvoidanceTag : IComponentData, IEnableableComponent
    {
    }
}
