using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// Enabled on an area lane node when a car reached it (TrafficAreaEntryNodeComponent.TrafficEntity).
    /// </summary>
    public struct TrafficAreaProcessEnteredNodeTag : IComponentData, IEnableableComponent
    {
    }
}
