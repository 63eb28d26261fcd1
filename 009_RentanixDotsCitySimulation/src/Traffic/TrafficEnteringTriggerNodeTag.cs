using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while the car approaches a node it links to (a parking or platform node), before it has entered it.
    /// </summary>
    public struct TrafficEnteringTriggerNodeTag : IComponentData, IEnableableComponent
    {
    }
}
