/*
 * System group in StructuralSystemGroup with default ordering; TrafficAreaSimulationGroup is
 * declared to run after it.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    public class TrafficProcessNodeGroup : ComponentSystemGroup
    {
        [Preserve]
        public TrafficProcessNodeGroup()
        {
        }
    }
}
