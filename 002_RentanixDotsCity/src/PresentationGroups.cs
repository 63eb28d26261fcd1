/*
 * Declares empty groups for late simulation and presentation. LateEventGroup runs last inside
 * LateSimulationGroup, which sits in Unity's LateSimulationSystemGroup. BeginPresentationGroup
 * runs first in presentation, before the begin-presentation command buffer system.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    [UpdateInGroup(typeof(LateSimulationSystemGroup))]
    public class LateSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public LateSimulationGroup()
        {
        }
    }

    [UpdateInGroup(typeof(LateSimulationGroup), OrderLast = true)]
    public class LateEventGroup : ComponentSystemGroup
    {
        [Preserve]
        public LateEventGroup()
        {
        }
    }
}

namespace Rentanix.DotsCity
{
    [UpdateBefore(typeof(BeginPresentationEntityCommandBufferSystem))]
    [UpdateInGroup(typeof(PresentationSystemGroup), OrderFirst = true)]
    public class BeginPresentationGroup : ComponentSystemGroup
    {
        [Preserve]
        public BeginPresentationGroup()
        {
        }
    }
}
