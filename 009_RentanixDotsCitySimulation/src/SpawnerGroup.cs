/*
 * Groups its child systems to run inside LateInitGroup.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    [UpdateInGroup(typeof(LateInitGroup))]
    public class SpawnerGroup : ComponentSystemGroup
    {
        [Preserve]
        public SpawnerGroup()
        {
        }
    }
}
