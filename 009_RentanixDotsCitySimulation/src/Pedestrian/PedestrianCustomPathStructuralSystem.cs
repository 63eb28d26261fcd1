/*
 * Queues per-entity requests to add or remove a pedestrian's custom-path components and applies
 * them in one batch on the main thread. Other code gets the Singleton component from the system's
 * entity and calls its enqueue methods. OnUpdate drains that shared queue into a temporary command
 * buffer and plays it back. The queue is created in OnCreate, shared with the Singleton, and
 * disposed in OnDestroy.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup), OrderFirst = true)]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct PedestrianCustomPathStructuralSystem : ISystem
    {
        internal struct EventData
        {
            public Entity Entity;
            public EventType Type;
        }

        internal enum EventType
        {
            AddComponents,
            RemoveComponents,
            RemoveComponentsNoStructural,
        }

        /// <summary>
        /// The Singleton's copy of this struct points at the same native storage, so events
        /// enqueued through it are drained here.
        /// </summary>
        private NativeQueue<EventData> eventQueue;

        public void OnCreate(ref SystemState state)
        {
            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);

            var entityManager = state.EntityManager;

            // Attaching the Singleton to the system's own entity lets other code find it and
            // enqueue events.
            entityManager.AddComponentData(state.SystemHandle, new Singleton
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
            // Returning early avoids creating a command buffer when nothing was queued.
            if (eventQueue.Count == 0)
                return;

            // Commands are recorded while the queue is drained and applied together at playback.
            var ecb = new EntityCommandBuffer(Allocator.Temp);

            // Events are handled in enqueue order, so an add followed by a remove for one entity
            // in the same frame records the add's commands first.
            while (eventQueue.Count > 0)
            {
                var eventData = eventQueue.Dequeue();
                var entity = eventData.Entity;

                switch (eventData.Type)
                {
                    case EventType.AddComponents:
                        {
                            ecb.AddComponent<CustomReachTargetTag>(entity);
                            ecb.AddComponent<PedestrianPathfindingSystem.PathRequest>(entity);
                            // PathRequest is added but disabled, so it is present without matching
                            // queries that need it enabled until something turns it on;
                            // PathAgentUpdateState below is handled the same way.
                            ecb.SetComponentEnabled<PedestrianPathfindingSystem.PathRequest>(entity, false);
                            ecb.AddComponent<PathAgentComponent>(entity);     
                            ecb.AddComponent<PathAgentUpdateState>(entity);
                            ecb.SetComponentEnabled<PathAgentUpdateState>(entity, false);
                            ecb.AddBuffer<NodeSequenceElement>(entity);
                        }
                        break;
                    case EventType.RemoveComponents:
                        {
                            ecb.RemoveComponent<CustomReachTargetTag>(entity);
                            ecb.RemoveComponent<NodeSequenceElement>(entity);
                            ecb.RemoveComponent<PathAgentComponent>(entity);
                            ecb.RemoveComponent<PathAgentUpdateState>(entity);
                            ecb.RemoveComponent<PedestrianPathfindingSystem.PathRequest>(entity);
                            // Enabling requires the entity to already carry ReachTargetTag,
                            // because this event does not add it.
                            ecb.SetComponentEnabled<ReachTargetTag>(entity, true);
                        }
                        break;
                    case EventType.RemoveComponentsNoStructural:
                        {
                            // Only the tag's enabled bit changes, so the other components and the
                            // buffer stay in place and the archetype is unchanged.
                            ecb.SetComponentEnabled<CustomReachTargetTag>(entity, false);
                        }
                        break;
                }
            }

            // Playback applies all recorded commands in order; the Temp buffer is disposed right
            // after.
            ecb.Playback(state.EntityManager);
            ecb.Dispose();
        }

        public partial struct Singleton : IComponentData
        {
            internal NativeQueue<EventData> eventQueue;

            public void AddComponents(Entity entity)
            {
                eventQueue.Enqueue(new EventData()
                {
                    Entity = entity,
                    Type = EventType.AddComponents
                });
            }

            public void RemoveComponents(Entity entity)
            {
                eventQueue.Enqueue(new EventData()
                {
                    Entity = entity,
                    Type = EventType.RemoveComponents
                });
            }

            public void RemoveComponentsNonStructural(Entity entity)
            {
                eventQueue.Enqueue(new EventData()
                {
                    Entity = entity,
                    Type = EventType.RemoveComponentsNoStructural
                });
            }
        }
    }
}
