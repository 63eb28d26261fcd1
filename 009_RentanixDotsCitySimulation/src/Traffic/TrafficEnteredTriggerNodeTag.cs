using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled once the car has entered the node it links to.
    /// </summary>
    public struct TrafficEnteredTriggerNodeTag : IComponentData, IEnableableComponent
    {
    }
}
