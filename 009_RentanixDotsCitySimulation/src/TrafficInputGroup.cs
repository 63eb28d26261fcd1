using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    /// <summary>
    /// Driver input from the decisions of TrafficSimulationGroup.
    /// </summary>
    [UpdateInGroup(typeof(EarlySimulationGroup))]
    [UpdateAfter(typeof(TrafficSimulationGroup))]
    public class TrafficInputGroup : ComponentSystemGroup
    {
        [Preserve]
        public TrafficInputGroup()
        {
        }
    }
}
