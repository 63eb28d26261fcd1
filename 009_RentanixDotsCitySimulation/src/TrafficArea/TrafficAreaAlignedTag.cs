using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// A car aligned to a place inside a traffic area.
    /// </summary>
    public struct TrafficAreaAlignedTag : IComponentData
    {
    }
}
