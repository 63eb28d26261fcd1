/*
 * Each update, clears the enabled bit of NodeAreaSpawnedTag on entities that also carry
 * CulledEventTag, so culled node areas stop counting as spawned.
 */
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [BurstCompile]
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct DisableSpawnAreaSystem : ISystem
    {
        /// <summary>
        /// Used only to gate updates; the job builds its own query from its attributes and Execute
        /// parameter, which does not require SpawnAreaComponent.
        /// </summary>
        private EntityQuery updateQuery;

        [BurstCompile]
        [WithAll(typeof(NodeAreaSpawnedTag), typeof(CulledEventTag))]
        public partial struct DisableSpawnAreaJob : IJobEntity
        {
            private void Execute(EnabledRefRW<NodeAreaSpawnedTag> nodeAreaSpawnedTagRW)
            {
                nodeAreaSpawnedTagRW.ValueRW = false;
            }
        }

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAllRW<NodeAreaSpawnedTag>().WithAll<SpawnAreaComponent, CulledEventTag>().Build();
            // OnUpdate is skipped entirely while no entity matches this query.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            var job = new DisableSpawnAreaJob();
            // Chaining onto state.Dependency orders the job after earlier writers of these
            // components.
            state.Dependency = job.Schedule(state.Dependency);
        }
    }
}
