/*
 * Routes pedestrians tagged to enter a traffic station node. Each tagged pedestrian loses the tag.
 * If its destination node has free capacity, accepts an idle next state and owns a wait queue, the
 * pedestrian is appended to that queue, made idle for a random time within the node's idle range,
 * and linked to the node. Otherwise it is sent on toward a default node. The job runs
 * synchronously on the main thread: node capacity and queues are written directly, while
 * per-pedestrian component changes are deferred to the begin-simulation command buffer.
 */
using System;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [BurstCompile]
    public partial struct ProcessTrafficStationNodeSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithAll<ProcessEnterTrafficStationNodeTag>()
                .Build();

            // The system only updates while at least one entity carries the enter tag.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var ecbSystem = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>();

            EnterTrafficStationJob enterTrafficStationJob = new EnterTrafficStationJob
            {
                CommandBuffer = ecbSystem.CreateCommandBuffer(state.WorldUnmanaged),
                WaitQueueLookup = SystemAPI.GetBufferLookup<WaitQueueElement>(false),
                NodeCapacityLookup = SystemAPI.GetComponentLookup<NodeCapacityComponent>(false),
                NodeIdleLookup = SystemAPI.GetComponentLookup<NodeIdleComponent>(true),
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
            };

            // Run executes immediately on the main thread, so the capacity and queue writes are
            // complete when OnUpdate returns.
            enterTrafficStationJob.Run();
        }

        [WithAll(typeof(ProcessEnterTrafficStationNodeTag))]
        [BurstCompile]
        public partial struct EnterTrafficStationJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;
            public BufferLookup<WaitQueueElement> WaitQueueLookup;
            public ComponentLookup<NodeCapacityComponent> NodeCapacityLookup;
            [ReadOnly] public ComponentLookup<NodeIdleComponent> NodeIdleLookup;
            [ReadOnly] public float Timestamp;

            private void Execute(Entity pedestrianEntity, ref DestinationComponent destinationComponent, ref NextStateComponent nextStateComponent)
            {
                // Tag removal is queued before any early return, so each pedestrian is processed
                // once whichever path it takes.
                CommandBuffer.RemoveComponent<ProcessEnterTrafficStationNodeTag>(pedestrianEntity);

                var destinationNode = destinationComponent.DestinationNode;

                if (!NodeCapacityLookup.HasComponent(destinationNode))
                {
                    // Destinations without a capacity component get no fallback tag; the
                    // pedestrian only loses the enter tag.
                    return;
                }

                var nodeCapacityComponent = NodeCapacityLookup[destinationNode];

                // Because of short-circuiting, TryToSetNextState is only called when capacity is
                // available, and the wait queue check runs after it.
                if (!nodeCapacityComponent.IsAvailable() || !nextStateComponent.TryToSetNextState(ActionState.Idle, ref destinationComponent) || !WaitQueueLookup.HasBuffer(destinationNode))
                {
                    // Set next default node
                    CommandBuffer.SetComponentEnabled<ProcessEnterDefaultNodeTag>(pedestrianEntity, true);
                    return;
                }

                bool enqueued = false;

                // Enter is only called when MaxAvailableCount is positive, but the pedestrian is
                // queued either way.
                if (nodeCapacityComponent.MaxAvailableCount > 0)
                {
                    nodeCapacityComponent.Enter();
                    enqueued = true;
                }

                var buffer = WaitQueueLookup[destinationNode];
                buffer.Add(new WaitQueueElement { PedestrianEntity = pedestrianEntity });

                // The node is expected to carry NodeIdleComponent alongside its wait queue.
                var nodeIdleComponent = NodeIdleLookup[destinationNode];
                // Seeding with the elapsed time and entity index gives pedestrians processed in
                // the same frame different idle durations.
                var random = UnityMathematicsExtension.GetRandomGen(Timestamp, pedestrianEntity.Index);
                var randomIdleTime = random.NextFloat(nodeIdleComponent.MinIdleTime, nodeIdleComponent.MaxIdleTime);

                CommandBuffer.SetComponentEnabled<IdleTag>(pedestrianEntity, true);

                // For example, Timestamp 12.0 and a drawn idle time of 3.5 give a
                // DisableIdleTimestamp of 15.5.
                CommandBuffer.AddComponent(pedestrianEntity, new IdleTimeComponent
                {
                    IsInitialized = true,
                    DisableIdleTimestamp = Timestamp + randomIdleTime,
                });

                CommandBuffer.AddComponent(pedestrianEntity, new WaitQueueLinkedComponent
                {
                    NodeEntity = destinationNode
                });

                // The local copy is only written back when Enter changed it.
                if (enqueued)
                {
                    NodeCapacityLookup[destinationNode] = nodeCapacityComponent;
                }
            }
        }
    }
}
