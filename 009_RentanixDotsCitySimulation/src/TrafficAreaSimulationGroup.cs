/*
 * System group ordered last within StructuralSystemGroup, constrained to run after
 * TrafficProcessNodeGroup and before CleanupGroup.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    [UpdateInGroup(typeof(StructuralSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(TrafficProcessNodeGroup))]
    [UpdateBefore(typeof(CleanupGroup))]
    public class TrafficAreaSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public TrafficAreaSimulationGroup()
        {
        }
    }
}
