/*
 * System group ordered first inside StructuralSystemGroup, ahead of the traffic node and area
 * groups declared there.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    [UpdateInGroup(typeof(StructuralSystemGroup), OrderFirst = true)]
    public class StructuralInitGroup : ComponentSystemGroup
    {
        [Preserve]
        public StructuralInitGroup()
        {
        }
    }
}
