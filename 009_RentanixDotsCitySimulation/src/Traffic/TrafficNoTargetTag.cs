using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car idles having no path to take.
    /// </summary>
    public struct TrafficNoTargetTag : IComponentData
    {
    }
}
