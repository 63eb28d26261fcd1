/*
 * Declares empty system groups that order work in the simulation phase. BeginSimulationGroup runs
 * first, ahead of the begin-simulation command buffer system, and nests StructuralSystemGroup,
 * which runs MainThreadEventGroup, then MainThreadEventPlaybackGroup, then CleanupGroup.
 * EarlySimulationGroup follows that buffer system and precedes fixed-step simulation. Inside it,
 * PreEarlyJobGroup, with EarlyEventGroup as its first member, runs before EarlyJobGroup.
 * FixedStepGroup lives in the fixed-step group, BeforeTransformGroup precedes transforms, and
 * SimulationGroup runs after both the fixed-step and transform groups.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    [UpdateBefore(typeof(BeginSimulationEntityCommandBufferSystem))]
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public class BeginSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public BeginSimulationGroup()
        {
        }
    }

    [UpdateInGroup(typeof(BeginSimulationGroup))]
    public class StructuralSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public StructuralSystemGroup()
        {
        }
    }

    [UpdateInGroup(typeof(StructuralSystemGroup))]
    public class MainThreadEventGroup : ComponentSystemGroup
    {
        [Preserve]
        public MainThreadEventGroup()
        {
        }
    }

    [UpdateAfter(typeof(MainThreadEventGroup))]
    [UpdateInGroup(typeof(StructuralSystemGroup), OrderLast = true)]
    public class MainThreadEventPlaybackGroup : ComponentSystemGroup
    {
        [Preserve]
        public MainThreadEventPlaybackGroup()
        {
        }
    }

    /// <summary>
    /// UpdateAfter puts this group after MainThreadEventPlaybackGroup, which also requests
    /// OrderLast, so cleanup is the final group in StructuralSystemGroup.
    /// </summary>
    [UpdateAfter(typeof(MainThreadEventPlaybackGroup))]
    [UpdateInGroup(typeof(StructuralSystemGroup), OrderLast = true)]
    public class CleanupGroup : ComponentSystemGroup
    {
        [Preserve]
        public CleanupGroup()
        {
        }
    }

    /// <summary>
    /// BeginSimulationGroup and EarlySimulationGroup both request OrderFirst. Their UpdateBefore
    /// and UpdateAfter on the begin-simulation buffer system place that group ahead of the buffer
    /// system and this one after it.
    /// </summary>
    [UpdateAfter(typeof(BeginSimulationEntityCommandBufferSystem))]
    [UpdateBefore(typeof(FixedStepSimulationSystemGroup))]
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public class EarlySimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public EarlySimulationGroup()
        {
        }
    }

    [UpdateInGroup(typeof(EarlySimulationGroup), OrderFirst = true)]
    public class PreEarlyJobGroup : ComponentSystemGroup
    {
        [Preserve]
        public PreEarlyJobGroup()
        {
        }
    }

    [UpdateInGroup(typeof(PreEarlyJobGroup), OrderFirst = true)]
    public class EarlyEventGroup : ComponentSystemGroup
    {
        [Preserve]
        public EarlyEventGroup()
        {
        }
    }

    [UpdateAfter(typeof(PreEarlyJobGroup))]
    [UpdateInGroup(typeof(EarlySimulationGroup))]
    public class EarlyJobGroup : ComponentSystemGroup
    {
        [Preserve]
        public EarlyJobGroup()
        {
        }
    }

    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public class FixedStepGroup : ComponentSystemGroup
    {
        [Preserve]
        public FixedStepGroup()
        {
        }
    }

    [UpdateBefore(typeof(TransformSystemGroup))]
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public class BeforeTransformGroup : ComponentSystemGroup
    {
        [Preserve]
        public BeforeTransformGroup()
        {
        }
    }

    /// <summary>
    /// Both UpdateAfter attributes apply, so this group waits for fixed-step simulation and for
    /// transforms.
    /// </summary>
    [UpdateAfter(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(TransformSystemGroup))]
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public class SimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public SimulationGroup()
        {
        }
    }
}
