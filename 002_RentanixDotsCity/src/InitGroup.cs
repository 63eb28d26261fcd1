/*
 * Declares empty system groups that structure the initialization phase. InitGroup runs first,
 * ahead of the begin-initialization command buffer system, and holds BeforeDestroyGroup,
 * DestroyGroup and DummyGroup. LateInitGroup runs last, before the end-of-initialization buffer
 * system, and holds MainThreadInitGroup. CullSimulationGroup sits first inside PreEarlyJobGroup
 * from the simulation groups.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    [UpdateBefore(typeof(BeginInitializationEntityCommandBufferSystem))]
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public class InitGroup : ComponentSystemGroup
    {
        [Preserve]
        public InitGroup()
        {
        }
    }

    /// <summary>
    /// This group and DestroyGroup both ask to be first in InitGroup, and UpdateBefore settles the
    /// tie so that this group runs ahead.
    /// </summary>
    [UpdateBefore(typeof(DestroyGroup))]
    [UpdateInGroup(typeof(InitGroup), OrderFirst = true)]
    public class BeforeDestroyGroup : ComponentSystemGroup
    {
        [Preserve]
        public BeforeDestroyGroup()
        {
        }
    }

    [UpdateInGroup(typeof(InitGroup), OrderFirst = true)]
    public class DestroyGroup : ComponentSystemGroup
    {
        [Preserve]
        public DestroyGroup()
        {
        }
    }

    [UpdateInGroup(typeof(PreEarlyJobGroup), OrderFirst = true)]
    public class CullSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public CullSimulationGroup()
        {
        }
    }

    [UpdateInGroup(typeof(InitGroup))]
    public class DummyGroup : ComponentSystemGroup
    {
        [Preserve]
        public DummyGroup()
        {
        }
    }

    [UpdateInGroup(typeof(LateInitGroup))]
    public class MainThreadInitGroup : ComponentSystemGroup
    {
        [Preserve]
        public MainThreadInitGroup()
        {
        }
    }

    [UpdateBefore(typeof(EndInitializationEntityCommandBufferSystem))]
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    public class LateInitGroup : ComponentSystemGroup
    {
        [Preserve]
        public LateInitGroup()
        {
        }
    }
}
