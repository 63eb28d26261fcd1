/*
 * Clears the idle state of entities that hold a TrafficPublicIdleComponent but no
 * Car.CarCapacityComponent. For each such entity, the wait-queue tag on the node it idles at is
 * turned off if it is on, and removal of the idle component is queued. The system runs in the
 * cleanup group, and only while at least one entity matches.
 */
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    [BurstCompile, DisableAutoCreation, UpdateInGroup(typeof(CleanupGroup))]
    public partial struct TrafficPublicStationCleanupSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // This uses the same filter as the job's WithNone attribute and Execute parameter, so
            // RequireForUpdate skips the update whenever the job would have nothing to process.
            updateQuery = SystemAPI.QueryBuilder()
                    .WithNone<Car.CarCapacityComponent>()
                    .WithAll<TrafficPublicIdleComponent>()
                    .Build();

            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new TrafficPublicCleanupJob()
            {
                CommandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                NodeProcessWaitQueueLookup = state.GetComponentLookup<NodeProcessWaitQueueTag>()
            };

            // The job runs single-threaded after the jobs already in state.Dependency, and it
            // becomes the new dependency.
            state.Dependency = job.Schedule(state.Dependency);
        }

        [WithNone(typeof(Car.CarCapacityComponent))]
        [BurstCompile]
        public partial struct TrafficPublicCleanupJob : IJobEntity
        {
            public ComponentLookup<NodeProcessWaitQueueTag> NodeProcessWaitQueueLookup;

            internal EntityCommandBuffer CommandBuffer;

            private void Execute(Entity entity, in TrafficPublicIdleComponent trafficPublicIdleComponent)
            {
                var nodeEntity = trafficPublicIdleComponent.NodeEntity;

                // Not every node has the tag, and checking HasComponent first avoids querying the
                // enabled state of a component the node lacks.
                if (NodeProcessWaitQueueLookup.HasComponent(nodeEntity))
                {
                    if (NodeProcessWaitQueueLookup.IsComponentEnabled(nodeEntity))
                    {
                        // Disabling rather than removing the tag keeps the node's archetype the
                        // same, so the job needs no structural change here.
                        NodeProcessWaitQueueLookup.SetComponentEnabled(nodeEntity, false);
                    }
                }

                // Once played back, this removal means the entity no longer matches the query.
                CommandBuffer.RemoveComponent<TrafficPublicIdleComponent>(entity);
            }
        }
    }
}
