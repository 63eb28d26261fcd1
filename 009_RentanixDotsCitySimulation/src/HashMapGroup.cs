/*
 * Empty system group nested in PreEarlyJobGroup; Preserve keeps its reflectively called
 * constructor from being stripped.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    [UpdateInGroup(typeof(PreEarlyJobGroup))]
    public class HashMapGroup : ComponentSystemGroup
    {
        [Preserve]
        public HashMapGroup()
        {
        }
    }
}
