/*
 * Collects requests to switch traffic entities between default driving and fixed-route driving,
 * then applies them on the main thread in one batch. Callers find the Singleton component on the
 * system's entity and enqueue one of four event kinds for an entity. Each update empties the whole
 * queue in order into a temporary command buffer and plays it back. Structural events add or
 * remove the fixed-route and path-agent components, while non-structural events only toggle
 * enabled tags the entity already carries.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup), OrderFirst = true)]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct TrafficCustomPathStructuralSystem : ISystem
    {
        /// <summary>
        /// Created in OnCreate and disposed in OnDestroy; the Singleton holds a copy of this
        /// handle, so events it enqueues land in the queue drained here.
        /// </summary>
        private NativeQueue<EventData> eventQueue;

        public void OnCreate(ref SystemState state)
        {
            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);
            var entityManager = state.EntityManager;

            // Stored on the system's own entity so other code can look it up and enqueue events.
            entityManager.AddComponentData(state.SystemHandle, new Singleton()
            {
                eventQueue = eventQueue,
            });
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            eventQueue.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Skips building lookups and a command buffer on frames with no events.
            if (eventQueue.Count == 0)
                return;

            var ecb = new EntityCommandBuffer(Allocator.Temp);
            // These lookups read state from before playback, because every change in the loop is
            // only recorded in the buffer.
            var pathRequestLookup = SystemAPI.GetComponentLookup<TrafficPathfindingSystem.PathRequest>(true);
            var noTargetLookup = SystemAPI.GetComponentLookup<TrafficNoTargetTag>(true);
            // Writable because the no-target branches write the updated traffic state back
            // directly rather than through the buffer.
            var trafficStateLookup = SystemAPI.GetComponentLookup<TrafficStateComponent>(false);

            while (eventQueue.Count > 0)
            {
                var eventData = eventQueue.Dequeue();
                var entity = eventData.Entity;

                switch (eventData.Type)
                {
                    case EventType.AddComponents:
                        {
                            // The default tag is disabled rather than removed, so the remove
                            // events can simply re-enable it.
                            ecb.SetComponentEnabled<TrafficDefaultTag>(entity, false);

                            ecb.AddComponent<TrafficFixedRouteTag>(entity);
                            ecb.AddComponent<TrafficFixedRouteComponent>(entity);

                            ecb.AddComponent<PathAgentComponent>(entity);

                            ecb.AddComponent<TrafficPathfindingSystem.PathRequest>(entity);
                            // PathRequest and PathAgentUpdateState are added in the disabled
                            // state, so neither is active until other code enables it.
                            ecb.SetComponentEnabled<TrafficPathfindingSystem.PathRequest>(entity, false);

                            ecb.AddComponent<PathAgentUpdateState>(entity);
                            ecb.SetComponentEnabled<PathAgentUpdateState>(entity, false);

                            ecb.AddBuffer<FixedRouteNodeElement>(entity);
                        }
                        break;
                    case EventType.RemoveComponents:
                        {
                            ecb.SetComponentEnabled<TrafficDefaultTag>(entity, true);

                            ecb.RemoveComponent<TrafficFixedRouteTag>(entity);
                            ecb.RemoveComponent<TrafficFixedRouteComponent>(entity);
                            ecb.RemoveComponent<FixedRouteNodeElement>(entity);

                            ecb.RemoveComponent<PathAgentComponent>(entity);
                            ecb.RemoveComponent<PathAgentUpdateState>(entity);

                            // PathRequest is removed only if the entity has it when the lookup is
                            // read; the other components are removed unconditionally.
                            if (pathRequestLookup.HasComponent(entity))
                            {
                                ecb.RemoveComponent<TrafficPathfindingSystem.PathRequest>(entity);
                            }

                            if (noTargetLookup.HasComponent(entity))
                            {
                                // An entity idling with no target is asked for its next traffic
                                // node, and its NoTarget idle state is cleared. The state is
                                // copied out, changed by RemoveIdleState, and stored back at once,
                                // while the buffered commands wait for playback.
                                ecb.SetComponentEnabled<TrafficNextTrafficNodeRequestTag>(entity, true);

                                var trafficState = trafficStateLookup[entity];
                                TrafficStateExtension.RemoveIdleState<TrafficNoTargetTag>(ref ecb, entity, ref trafficState, TrafficIdleState.NoTarget);
                                trafficStateLookup[entity] = trafficState;
                            }
                        }
                        break;
                    // Only flips enabled flags, so the entity must already have both tags, because
                    // SetComponentEnabled does not add a missing component.
                    case EventType.AddComponentsNoStructural:
                        {
                            ecb.SetComponentEnabled<TrafficDefaultTag>(entity, false);
                            ecb.SetComponentEnabled<TrafficFixedRouteTag>(entity, true);
                        }
                        break;
                    case EventType.RemoveComponentsNoStructural:
                        {
                            ecb.SetComponentEnabled<TrafficDefaultTag>(entity, true);
                            ecb.SetComponentEnabled<TrafficFixedRouteTag>(entity, false);

                            if (noTargetLookup.HasComponent(entity))
                            {
                                ecb.SetComponentEnabled<TrafficNextTrafficNodeRequestTag>(entity, true);

                                var trafficState = trafficStateLookup[entity];
                                TrafficStateExtension.RemoveIdleState<TrafficNoTargetTag>(ref ecb, entity, ref trafficState, TrafficIdleState.NoTarget);
                                trafficStateLookup[entity] = trafficState;
                            }
                        }
                        break;
                }
            }

            // Playback runs once after the loop, so the changes from every event this frame take
            // effect together.
            ecb.Playback(state.EntityManager);
            ecb.Dispose();
        }

        /// <summary>
        /// Public entry point for other code: each method records one event, which is applied on
        /// this system's next update.
        /// </summary>
        public struct Singleton : IComponentData
        {
            internal NativeQueue<EventData> eventQueue;

            public void AddComponents(Entity entity)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, Type = EventType.AddComponents });
            }

            public void RemoveComponents(Entity entity)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, Type = EventType.RemoveComponents });
            }

            public void AddComponentsNonStructural(Entity entity)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, Type = EventType.AddComponentsNoStructural });
            }

            public void RemoveComponentsNonStructural(Entity entity)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, Type = EventType.RemoveComponentsNoStructural });
            }
        }

        /// <summary>
        /// One queued request, made of the target entity and the kind of change to apply to it.
        /// </summary>
        internal struct EventData
        {
            public Entity Entity;
            public EventType Type;
        }

        internal enum EventType
        {
            AddComponents,
            RemoveComponents,
            AddComponentsNoStructural,
            RemoveComponentsNoStructural,
        }
    }
}
