using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation
{
    /// <summary>
    /// Car movement, once per fixed step.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepGroup))]
    public class TrafficFixedUpdateGroup : ComponentSystemGroup
    {
        [Preserve]
        public TrafficFixedUpdateGroup()
        {
        }
    }
}
