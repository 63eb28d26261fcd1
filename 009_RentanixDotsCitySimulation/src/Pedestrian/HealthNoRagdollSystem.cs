/*
 * Hands pedestrians that are no longer alive and have no ragdoll back through the entity pool. The
 * system runs only while some entity has a StateComponent and lacks, or has disabled, AliveTag,
 * PooledEventTag and RagdollComponent. A single-threaded job passes each matching entity's pool
 * tag to PoolEntityUtils.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct HealthNoRagdollSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            // For enableable tags, WithNone also matches tags that are present but disabled.
            updateGroup = state.GetEntityQuery(new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithNone<AliveTag, PooledEventTag, RagdollComponent>()
                .WithAll<StateComponent>());

            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            var job = new CleanJob();
            // Chained on the incoming dependency so it runs after earlier jobs that touch these
            // components.
            state.Dependency = job.Schedule(state.Dependency);
        }

        [BurstCompile]
        [WithDisabled(typeof(AliveTag), typeof(PooledEventTag))]
        [WithNone(typeof(RagdollComponent))]
        public partial struct CleanJob : IJobEntity
        {
            private void Execute(EnabledRefRW<PooledEventTag> pooledEventTagRW)
            {
                PoolEntityUtils.DestroyEntity(ref pooledEventTagRW);
            }
        }
    }
}
