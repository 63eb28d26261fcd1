/*
 * Runs the parking idle job on the main thread each update. It gives the job a command buffer from
 * the begin-simulation command buffer system, the capacity and link lookups, the parking config
 * singleton and the elapsed time. Because of DisableAutoCreation, the system only runs if it is
 * created explicitly.
 */
using Rentanix.DotsCity.Simulation.Road;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using static Unity.Entities.SystemAPI;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct TrafficIdleAtParkingNodeSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // WithPresentRW matches entities whether TrafficIdleTag is enabled or disabled, so the
            // job can toggle it through EnabledRefRW.
            updateQuery = QueryBuilder().WithAllRW<TrafficIdleParkingNodeProcessComponent, TrafficStateComponent>()
                .WithPresentRW<TrafficIdleTag>().WithAll<TrafficTag>()
                .Build();
            // The system skips its update when no entity matches the query.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var idleJob = new IdleJob
            {
                CommandBuffer = GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                TrafficNodeCapacityLookup = GetComponentLookup<TrafficNodeCapacityComponent>(),
                TrafficNodeLinkedComponentLookup = GetComponentLookup<TrafficNodeLinkedComponent>(true),
                TrafficParkingConfigReference = GetSingleton<TrafficParkingConfigReference>(),
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
            };

            // Run executes the job synchronously on the main thread.
            idleJob.Run(updateQuery);
        }
    }
}
