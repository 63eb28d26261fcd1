/*
 * Hands ragdoll-activated pedestrian entities without a skin to PoolEntityUtils.DestroyEntity
 * during the late event group. OnCreate builds a gating query, and OnUpdate schedules the job
 * behind earlier work.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [BurstCompile]
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct PoolNoRagdollSystem : ISystem
    {
        [BurstCompile]
        [WithDisabled(typeof(PooledEventTag), typeof(HasSkinTag))]
        [WithAll(typeof(RagdollActivateEventTag))]
        public partial struct CleanNoSkinJob : IJobEntity
        {
            /// <summary>
            /// The handle to PooledEventTag's enable bit is passed by ref, so the utility acts on
            /// this entity's bit in place.
            /// </summary>
            void Execute(EnabledRefRW<PooledEventTag> pooledEventTagRW)
            {
                PoolEntityUtils.DestroyEntity(ref pooledEventTagRW);
            }
        }

        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
                .WithDisabled<PooledEventTag, HasSkinTag>()
                .WithAll<RagdollActivateEventTag, StateComponent>()
                .Build();

            // OnUpdate is skipped while no entity matches this query.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new CleanNoSkinJob();
            // Schedule runs the job single-threaded after the system's prior dependency.
            state.Dependency = job.Schedule(state.Dependency);
        }
    }
}
