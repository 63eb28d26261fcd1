using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    /// <summary>
    /// Car-side simulation after the traffic decisions: sound loops.
    /// </summary>
    [UpdateInGroup(typeof(EarlySimulationGroup))]
    [UpdateAfter(typeof(TrafficSimulationGroup))]
    public class CarSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public CarSimulationGroup()
        {
        }
    }
}
