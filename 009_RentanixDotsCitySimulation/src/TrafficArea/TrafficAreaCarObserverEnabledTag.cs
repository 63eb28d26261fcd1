using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// Enabled while the area watches the cars inside it.
    /// </summary>
    public struct TrafficAreaCarObserverEnabledTag : IComponentData, IEnableableComponent
    {
    }
}
