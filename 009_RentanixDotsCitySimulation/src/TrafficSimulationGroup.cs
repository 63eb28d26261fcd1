using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    /// <summary>
    /// Traffic decisions after the early jobs: obstacles, lights and the next path.
    /// </summary>
    [UpdateInGroup(typeof(EarlySimulationGroup))]
    [UpdateAfter(typeof(EarlyJobGroup))]
    public class TrafficSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public TrafficSimulationGroup()
        {
        }
    }
}
