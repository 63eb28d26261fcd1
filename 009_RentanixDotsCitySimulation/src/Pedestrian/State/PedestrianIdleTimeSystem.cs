/*
 * Runs an IJobEntity on the main thread over pedestrians holding IdleTimeComponent. The first pass
 * draws an idle duration from the idle node, sets the deadline and asks for the Idle state. Later
 * passes return until the deadline passes. Then the pedestrian leaves any wait queue and releases
 * that node's capacity, IdleTimeComponent is removed through the command buffer, and
 * ProcessDefaultNodeSystem picks where it goes next.
 */
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Extensions;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// A pedestrian idling at a node stands still for the node's idle time (NodeIdleComponent, drawn when it starts),
    /// then leaves a wait queue it stood in and walks on to a connected node.
    /// </summary>
    [UpdateInGroup(typeof(SimulationGroup))]
    [UpdateBefore(typeof(PedestrianStateSystem))]
    [DisableAutoCreation]
    public partial struct PedestrianIdleTimeSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate(SystemAPI.QueryBuilder().WithAll<IdleTimeComponent, DestinationComponent>().Build());
            state.RequireForUpdate<DestinationConfigReference>();
        }

        public void OnUpdate(ref SystemState state)
        {
            var commandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);

            // Run executes the job right away on the main thread rather than scheduling it.
            new IdleTimeJob
            {
                // Only WaitQueueLookup and NodeCapacityLookup are writable, since Leave edits node
                // entities through them.
                CommandBuffer = commandBuffer,
                NodeIdleLookup = SystemAPI.GetComponentLookup<NodeIdleComponent>(true),
                WaitQueueLookup = SystemAPI.GetBufferLookup<WaitQueueElement>(),
                NodeConnectionBufferLookup = SystemAPI.GetBufferLookup<NodeConnectionDataElement>(true),
                NodeSettingsLookup = SystemAPI.GetComponentLookup<NodeSettingsComponent>(true),
                NodeCapacityLookup = SystemAPI.GetComponentLookup<NodeCapacityComponent>(),
                NodeLightSettingsLookup = SystemAPI.GetComponentLookup<NodeLightSettingsComponent>(true),
                LightHandlerLookup = SystemAPI.GetComponentLookup<LightHandlerComponent>(true),
                WorldTransformLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true),
                WaitQueueLinkedLookup = SystemAPI.GetComponentLookup<WaitQueueLinkedComponent>(true),
                DestinationConfigReference = SystemAPI.GetSingleton<DestinationConfigReference>(),
                Timestamp = (float)SystemAPI.Time.ElapsedTime,
            }.Run();
        }

        private partial struct IdleTimeJob : IJobEntity
        {
            /// <summary>
            /// Structural changes made through it apply when the begin-simulation buffer plays
            /// back, not during this job.
            /// </summary>
            public EntityCommandBuffer CommandBuffer;
            public ComponentLookup<NodeIdleComponent> NodeIdleLookup;
            public BufferLookup<WaitQueueElement> WaitQueueLookup;
            public BufferLookup<NodeConnectionDataElement> NodeConnectionBufferLookup;
            public ComponentLookup<NodeSettingsComponent> NodeSettingsLookup;
            public ComponentLookup<NodeCapacityComponent> NodeCapacityLookup;
            public ComponentLookup<NodeLightSettingsComponent> NodeLightSettingsLookup;
            public ComponentLookup<LightHandlerComponent> LightHandlerLookup;
            public ComponentLookup<LocalToWorld> WorldTransformLookup;
            /// <summary>
            /// Its presence shows that the pedestrian stands in a queue, and at which node.
            /// </summary>
            public ComponentLookup<WaitQueueLinkedComponent> WaitQueueLinkedLookup;
            public DestinationConfigReference DestinationConfigReference;
            public float Timestamp;

            private void Execute(Entity entity, ref IdleTimeComponent idleTime, ref DestinationComponent destination, ref NextStateComponent nextState, in LocalToWorld worldTransform)
            {
                // IsInitialized marks that the duration has already been drawn for this idle
                // stint.
                if (!idleTime.IsInitialized)
                {
                    // An explicit IdleNode overrides the node the pedestrian was heading for.
                    var idleNode = idleTime.IdleNode != Entity.Null ? idleTime.IdleNode : destination.DestinationNode;
                    // Stays 0 when the node has no NodeIdleComponent, so the pedestrian leaves on
                    // the next pass.
                    var duration = 0f;

                    if (NodeIdleLookup.TryGetComponent(idleNode, out var nodeIdle))
                    {
                        // E.g. at Timestamp 20 with MinIdleTime 2 and MaxIdleTime 6,
                        // DisableIdleTimestamp lands between 22 and 26.
                        duration = UnityMathematicsExtension.GetRandomGen(Timestamp, entity, 0).NextFloat(nodeIdle.MinIdleTime, nodeIdle.MaxIdleTime);
                    }

                    idleTime.IsInitialized = true;
                    idleTime.DisableIdleTimestamp = Timestamp + duration;
                    nextState.TryToSetNextState(ActionState.Idle);
                    // Returning here means the deadline is checked from the next frame on, even
                    // for a zero duration.
                    return;
                }

                if (Timestamp < idleTime.DisableIdleTimestamp)
                {
                    return;
                }

                // The queue and capacity are released before Process runs, and Process gets the
                // same capacity lookup.
                if (WaitQueueLinkedLookup.TryGetComponent(entity, out var queueLink))
                {
                    Leave(entity, queueLink.NodeEntity);
                    CommandBuffer.RemoveComponent<WaitQueueLinkedComponent>(entity);
                }

                CommandBuffer.RemoveComponent<IdleTimeComponent>(entity);
                ProcessDefaultNodeSystem.Process(NodeConnectionBufferLookup, NodeSettingsLookup, NodeCapacityLookup, NodeLightSettingsLookup, LightHandlerLookup,
                    WorldTransformLookup, DestinationConfigReference, Timestamp, entity, ref destination, ref nextState, worldTransform);
            }

            /// <summary>
            /// Each step is skipped when the node lacks the queue buffer or the capacity component.
            /// </summary>
            private void Leave(Entity pedestrian, Entity node)
            {
                if (WaitQueueLookup.TryGetBuffer(node, out var queue))
                {
                    for (int i = 0; i < queue.Length; i++)
                    {
                        if (queue[i].PedestrianEntity == pedestrian)
                        {
                            // Stops at the first match, since RemoveAt shifts the later entries
                            // down.
                            queue.RemoveAt(i);
                            break;
                        }
                    }
                }

                if (NodeCapacityLookup.TryGetComponent(node, out var capacity))
                {
                    NodeCapacityLookup[node] = capacity.Leave();
                }
            }
        }
    }
}
