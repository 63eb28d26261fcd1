using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// Enabled while the area lets its cars out.
    /// </summary>
    public struct TrafficAreaProcessingExitQueueTag : IComponentData, IEnableableComponent
    {
    }
}
