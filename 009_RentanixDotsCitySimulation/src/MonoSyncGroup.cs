/*
 * System group ordered first inside BeginSimulationGroup, so its child systems run before that
 * group's other systems.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    [UpdateInGroup(typeof(BeginSimulationGroup), OrderFirst = true)]
    public class MonoSyncGroup : ComponentSystemGroup
    {
        [Preserve]
        public MonoSyncGroup()
        {
        }
    }
}
