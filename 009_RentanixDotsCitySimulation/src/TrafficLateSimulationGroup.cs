using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    /// <summary>
    /// Traffic work after the frame's movement.
    /// </summary>
    [UpdateInGroup(typeof(LateSimulationGroup))]
    public class TrafficLateSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public TrafficLateSimulationGroup()
        {
        }
    }
}
