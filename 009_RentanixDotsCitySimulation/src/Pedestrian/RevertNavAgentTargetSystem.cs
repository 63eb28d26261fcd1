/*
 * A Burst-compiled system in the main-thread event group that disables itself on creation, so its
 * empty update is never scheduled.
 */
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    public partial struct RevertNavAgentTargetSystem : ISystem
    {
        private EntityQuery pedestrianGroup;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            state.Enabled = false;
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            
        }
    }
}
