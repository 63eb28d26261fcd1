/*
 * Adds and removes the pathfinding components a pedestrian needs for A* navigation. Other code
 * fetches the Singleton from this system's entity and calls its methods, which only enqueue events
 * on a queue shared with the system. OnUpdate drains that queue into a temporary command buffer
 * and plays it back in one go, so all of a frame's structural changes land together during this
 * system's update.
 */
using Pathfinding.ECS;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup), OrderFirst = true)]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct AstarPedestrianStructuralSystem : ISystem
    {
        /// <summary>
        /// Holds a copy of the system's queue handle, so enqueued events reach the same queue; it
        /// stays usable only until OnDestroy disposes that queue.
        /// </summary>
        public struct Singleton : IComponentData
        {
            internal NativeQueue<EventData> eventQueue;

            public void AddComponents(Entity entity)
            {
                eventQueue.Enqueue(new EventData { Entity = entity, Type = EventType.AddComponents });
            }

            public void RemoveComponents(Entity entity)
            {
                eventQueue.Enqueue(new EventData { Entity = entity, Type = EventType.RemoveComponents });
            }

            public void RemoveComponentsNonStructural(Entity entity)
            {
                eventQueue.Enqueue(new EventData { Entity = entity, Type = EventType.RemoveComponentsNoStructural });
            }
        }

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

        private NativeQueue<EventData> eventQueue;

        public void OnCreate(ref SystemState state)
        {
            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);
            var singleton = new Singleton { eventQueue = eventQueue };

            var entityManager = state.EntityManager;
            // The singleton is stored on the system's own entity, so callers read it as a
            // component of the system handle.
            entityManager.AddComponentData(state.SystemHandle, singleton);
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            eventQueue.Dispose();
        }

        public void OnUpdate(ref SystemState state)
        {
            // An empty queue returns early, so no command buffer is created on idle frames.
            if (eventQueue.Count == 0)
            {
                return;
            }

            var ecb = new EntityCommandBuffer(Allocator.Temp);

            while (eventQueue.Count > 0)
            {
                var eventData = eventQueue.Dequeue();
                var entity = eventData.Entity;
                var eventType = eventData.Type;

                switch (eventType)
                {
                    // Enableable components are added in the disabled state, so nothing treats the
                    // pedestrian as having a request or a new status until one is set.
                    case EventType.AddComponents:

                        ecb.AddComponent<CustomReachTargetTag>(entity);

                        ecb.AddComponent<PedestrianPathfindingSystem.PathRequest>(entity);
                        ecb.SetComponentEnabled<PedestrianPathfindingSystem.PathRequest>(entity, false);

                        ecb.AddComponent<PathAgentComponent>(entity);
                        ecb.AddComponent<PathAgentUpdateState>(entity);
                        ecb.SetComponentEnabled<PathAgentUpdateState>(entity, false);

                        ecb.AddBuffer<NodeSequenceElement>(entity);

                        // Mode Never leaves recalculation to explicit requests rather than
                        // automatic repathing.
                        ecb.AddComponent<AutoRepathPolicy>(entity, new AutoRepathPolicy
                        {
                            mode = Pathfinding.AutoRepathPolicy.Mode.Never,
                        });

                        ecb.AddComponent<DestinationPoint>(entity);

                        ecb.AddComponent<AgentMovementPlane>(entity, new AgentMovementPlane { value = new Pathfinding.Util.NativeMovementPlane(Unity.Mathematics.quaternion.identity) });
                        ecb.AddComponent<ManagedState>(entity, new ManagedState());

                        break;
                    case EventType.RemoveComponents:

                        // ManagedState is read directly, so it must already be on the entity; an
                        // AddComponents queued in the same batch is applied only at playback
                        // below. Clearing and cancelling happen at once, before the removals are
                        // recorded.
                        var managedState = state.EntityManager.GetComponentData<ManagedState>(entity);

                        managedState.ClearPath();
                        managedState.CancelCurrentPathRequest();

                        ecb.RemoveComponent<CustomReachTargetTag>(entity);
                        ecb.RemoveComponent<NodeSequenceElement>(entity);
                        ecb.RemoveComponent<PathAgentComponent>(entity);
                        ecb.RemoveComponent<PathAgentUpdateState>(entity);
                        ecb.RemoveComponent<PedestrianPathfindingSystem.PathRequest>(entity);
                        ecb.SetComponentEnabled<ReachTargetTag>(entity, true);

                        ecb.RemoveComponent<DestinationPoint > (entity);
                        ecb.RemoveComponent<AutoRepathPolicy> (entity);

                        ecb.RemoveComponent<AgentMovementPlane>(entity);
                        ecb.RemoveComponent<ManagedState>(entity);

                        break;
                    // Same clean-up without structural changes: the components stay in place and
                    // only CustomReachTargetTag is disabled.
                    case EventType.RemoveComponentsNoStructural:

                        var managedState2 = state.EntityManager.GetComponentData<ManagedState>(entity);

                        managedState2.ClearPath();
                        managedState2.CancelCurrentPathRequest();

                        ecb.SetComponentEnabled<CustomReachTargetTag>(entity, false);
                       
                        break;
                }
            }

            // Playback applies all recorded changes in the order they were queued, and the Temp
            // buffer is disposed afterwards.
            ecb.Playback(state.EntityManager);
            ecb.Dispose();
        }
    }

}
