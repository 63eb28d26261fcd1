/*
 * Declares an empty system group that runs last in initialization, after the end-of-initialization
 * command buffer system.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    [UpdateAfter(typeof(EndInitializationEntityCommandBufferSystem))]
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    public class BeforePhysXFixedStepGroup : ComponentSystemGroup
    {
        [Preserve]
        public BeforePhysXFixedStepGroup()
        {
        }
    }
}
