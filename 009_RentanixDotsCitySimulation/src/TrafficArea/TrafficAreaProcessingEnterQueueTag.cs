using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// Enabled while the area lets the cars of its entry queue in.
    /// </summary>
    public struct TrafficAreaProcessingEnterQueueTag : IComponentData, IEnableableComponent
    {
    }
}
