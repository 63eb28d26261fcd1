/*
 * Declares empty groups around the Unity Physics steps. RaycastGroup runs inside the physics
 * group, between its initialization and simulation steps. PhysicsSimGroup and PhysicsTriggerGroup
 * run in the fixed-step group, before and after physics.
 */
using Unity.Entities;
using Unity.Physics.Systems;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    /// <summary>
    /// Running after PhysicsInitializeGroup lets raycasts query the physics world built for the
    /// current step.
    /// </summary>
    [UpdateAfter(typeof(PhysicsInitializeGroup))]
    [UpdateBefore(typeof(PhysicsSimulationGroup))]
    [UpdateInGroup(typeof(PhysicsSystemGroup))]
    public class RaycastGroup : ComponentSystemGroup
    {
        [Preserve]
        public RaycastGroup()
        {
        }
    }

    [UpdateBefore(typeof(PhysicsSystemGroup))]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public class PhysicsSimGroup : ComponentSystemGroup
    {
        [Preserve]
        public PhysicsSimGroup()
        {
        }
    }

    [UpdateAfter(typeof(PhysicsSystemGroup))]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public class PhysicsTriggerGroup : ComponentSystemGroup
    {
        [Preserve]
        public PhysicsTriggerGroup()
        {
        }
    }
}
