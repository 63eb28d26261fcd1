/*
 * Three systems in the main-thread event playback group connect A* pathfinding to traffic
 * vehicles. Other code takes a Singleton from the structural or update-state system and enqueues
 * entity events. Each system drains its own persistent NativeQueue when it updates, so the work
 * lands on the main thread at a fixed point. The structural system runs first in the group and
 * either attaches or detaches the fixed-route and A* agent components, or only flips enabled tags.
 * When a path completes, the traffic path system turns its graph nodes into a
 * FixedRouteNodeElement buffer, and the update-state system records a path status on the agent.
 */
using Pathfinding.ECS;
using Pathfinding.Util;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    using Rentanix.DotsCity.Simulation.Navigation;
    using Rentanix.DotsCity.Simulation.Pedestrian;
    using Rentanix.DotsCity.Simulation.Road;
    using Rentanix.DotsCity.Simulation.Traffic;
    using Rentanix.DotsCity.Simulation.TrafficPublic;

    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class AstarTrafficPathEventSystem : AstarPathEventSystemBase
    {
        /// <summary>
        /// Refreshed in OnStartUpdate. It is used to read a vehicle's current destination as the
        /// search start and to write its next destination once the route is built.
        /// </summary>
        private ComponentLookup<TrafficDestinationComponent> trafficDestinationLookup;

        protected override void OnStartUpdate()
        {
            base.OnStartUpdate();
            // Taking the lookup again at update start keeps it valid for this update, since a
            // lookup kept from an earlier frame can be invalid after structural changes.
            trafficDestinationLookup = GetComponentLookup<TrafficDestinationComponent>();
        }

        /// <summary>
        /// The search starts from the position stored as the vehicle's current destination, not
        /// from its transform, so the LocalTransform lookup is unused here.
        /// </summary>
        protected override float3 GetStartPosition(Entity entity, in ComponentLookup<LocalTransform> componentLookup)
        {
            return trafficDestinationLookup[entity].Destination;
        }

        /// <summary>
        /// Rebuilds the vehicle's fixed route from the finished path. Each path node is mapped back
        /// to its traffic node entity, and the connection from that node to the following one
        /// supplies the element's PathKey. The route component is then reset to the start of the
        /// new route.
        /// </summary>
        protected override void PathOnCompleteInternal(Pathfinding.Path path, Entity entity, in ComponentLookup<LocalTransform> localTransformLookup)
        {
            var pathConnectionBufferLookup = GetBufferLookup<PathConnectionElement>(true);
            var fixedRouteNodeElementLookup = GetBufferLookup<FixedRouteNodeElement>();
            var trafficFixedRouteComponentLookup = GetComponentLookup<TrafficFixedRouteComponent>();

            // These lookups are fetched on every call, and the entity must already carry the
            // buffer, the destination and the fixed-route component, which the structural system's
            // AddComponents event attaches.
            var fixedRouteNodeElements = fixedRouteNodeElementLookup[entity];
            var routeDestinationComponent = trafficDestinationLookup[entity];
            var trafficFixedRouteComponent = trafficFixedRouteComponentLookup[entity];

            // Clearing drops any previous route, so the buffer ends up with exactly one element
            // per path node, in path order.
            fixedRouteNodeElements.Clear();

            for (int i = 0; i < path.path.Count; i++)
            {
                // astarGraph maps each graph node back to its traffic node entity, and that
                // entity's LocalTransform gives the stored position and rotation.
                var nodeEntity = astarGraph.GetEntity(path.path[i]);
                var nextNodeEntity = Entity.Null;

                // The last node has no successor, so nextNodeEntity stays Entity.Null and the
                // connection search is skipped.
                if (path.path.Count > i + 1)
                {
                    nextNodeEntity = astarGraph.GetEntity(path.path[i + 1]);
                }

                var localTransform = localTransformLookup[nodeEntity];
                // -1 marks an element with no outgoing connection. For a path A, B, C the keys are
                // the index of A→B, the index of B→C, then -1; a node whose connections never
                // reach the next node also keeps -1.
                var pathKey = -1;

                if (nextNodeEntity != Entity.Null)
                {
                    var pathConnectionElements = pathConnectionBufferLookup[nodeEntity];

                    for (int pathConnectionIndex = 0; pathConnectionIndex < pathConnectionElements.Length; pathConnectionIndex++)
                    {
                        var pathConnectionElement = pathConnectionElements[pathConnectionIndex];

                        // The first connection whose target matches the next node wins, and any
                        // later matches are ignored.
                        if (pathConnectionElement.ConnectedNodeEntity == nextNodeEntity)
                        {
                            pathKey = pathConnectionElement.GlobalPathIndex;
                            break;
                        }
                    }
                }

                fixedRouteNodeElements.Add(new FixedRouteNodeElement()
                {
                    TrafficNodeEntity = nodeEntity,
                    Position = localTransform.Position,
                    Rotation = localTransform.Rotation,
                    PathKey = pathKey
                });
            }

            // Restarting at index 0, with RouteLength equal to the buffer length, describes the
            // new route. RouteEntity is the vehicle itself, because the buffer lives on it.
            trafficFixedRouteComponent.RouteNodeIndex = 0;
            trafficFixedRouteComponent.RouteEntity = entity;
            trafficFixedRouteComponent.RouteLength = fixedRouteNodeElements.Length;

            // Element 0 is the node the vehicle is already heading to, so the next target is
            // element 1, over element 0's path. With a single node the destination is left unchanged.
            if (fixedRouteNodeElements.Length > 1)
            {
                routeDestinationComponent.NextDestinationNode = fixedRouteNodeElements[1].TrafficNodeEntity;
                routeDestinationComponent.NextGlobalPathIndex = fixedRouteNodeElements[0].PathKey;
            }

            // Lookup reads return copies, so both components must be written back, or the new
            // destination and route counters are lost.
            trafficDestinationLookup[entity] = routeDestinationComponent;
            trafficFixedRouteComponentLookup[entity] = trafficFixedRouteComponent;
        }
    }

    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup), OrderFirst = true)]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct AstarTrafficStructuralSystem : ISystem
    {
        /// <summary>
        /// Handle that other code fetches from the system entity to post events. Enqueueing only
        /// records a request, and nothing changes until this system's next OnUpdate drains the
        /// queue.
        /// </summary>
        public struct Singleton : IComponentData
        {
            /// <summary>
            /// Refers to the same native storage as the system's field, so it becomes unusable once
            /// OnDestroy disposes the queue.
            /// </summary>
            internal NativeQueue<EventData> eventQueue;

            public void AddComponents(Entity entity)
            {
                eventQueue.Enqueue(new EventData { Entity = entity, Type = EventType.AddComponents });
            }

            public void RemoveComponents(Entity entity)
            {
                eventQueue.Enqueue(new EventData { Entity = entity, Type = EventType.RemoveComponents });
            }

            public void AddComponentsNonStructural(Entity entity)
            {
                eventQueue.Enqueue(new EventData { Entity = entity, Type = EventType.AddComponentsNoStructural });
            }

            public void RemoveComponentsNonStructural(Entity entity)
            {
                eventQueue.Enqueue(new EventData { Entity = entity, Type = EventType.RemoveComponentsNoStructural });
            }
        }

        private NativeQueue<EventData> eventQueue;

        void ISystem.OnCreate(ref SystemState systemState)
        {
            // The persistent allocator lets the queue live across frames, and attaching the
            // Singleton to the system entity lets other code find it.
            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);

            var entityManager = systemState.EntityManager;

            entityManager.AddComponentData(systemState.SystemHandle, new Singleton
            {
                eventQueue = eventQueue,
            });
        }

        [BurstCompile]
        void ISystem.OnDestroy(ref SystemState systemState)
        {
            eventQueue.Dispose();
        }

        void ISystem.OnUpdate(ref SystemState state)
        {
            // Returning early on an empty queue skips creating the lookups and the command buffer.
            if (eventQueue.Count == 0)
                return;

            var commandBufer = new EntityCommandBuffer(Allocator.Temp);

            var noTargetTagLookup = SystemAPI.GetComponentLookup<TrafficNoTargetTag>(true);
            var trafficStateComponentLookup = SystemAPI.GetComponentLookup<TrafficStateComponent>();

            // Events are drained in arrival order into one temporary command buffer, and all of
            // them are played back together at the end.
            while (eventQueue.Count > 0)
            {
                var eventData = eventQueue.Dequeue();

                var entity = eventData.Entity;
                var eventType = eventData.Type;

                switch (eventType)
                {
                    case EventType.AddComponents:
                        {
                            // Switches the vehicle off its default behaviour and attaches
                            // everything the A* agent needs: fixed-route data, path agent state,
                            // destination, movement plane and managed path state.
                            commandBufer.SetComponentEnabled<TrafficDefaultTag>(entity, false);

                            commandBufer.AddComponent<TrafficFixedRouteTag>(entity);

                            commandBufer.AddComponent<TrafficFixedRouteComponent>(entity);
                            commandBufer.AddComponent<PathAgentComponent>(entity);
                            commandBufer.AddComponent<PathAgentUpdateState>(entity);
                            // The update-state component starts disabled, and
                            // AstarUpdateStateEventSystem enables it when a status is posted.
                            commandBufer.SetComponentEnabled<PathAgentUpdateState>(entity, false);
                            commandBufer.AddBuffer<FixedRouteNodeElement>(entity);

                            // With the mode set to Never, no repath is triggered automatically.
                            commandBufer.AddComponent(entity, new AutoRepathPolicy() { mode = Pathfinding.AutoRepathPolicy.Mode.Never, });
                            commandBufer.AddComponent<DestinationPoint>(entity);
                            commandBufer.AddComponent(entity, new AgentMovementPlane() { value = new NativeMovementPlane(quaternion.identity) });
                            commandBufer.AddComponent(entity, new ManagedState());
                        }
                        break;

                    case EventType.RemoveComponents:
                        {
                            // This reads straight from the EntityManager, so ManagedState must
                            // already be on the entity. An AddComponents event for the same entity
                            // queued in this same drain has not been played back yet.
                            var entityManagedState = state.EntityManager.GetComponentData<ManagedState>(entity);

                            // The path is cleared and the pending request cancelled at once,
                            // before the component itself is removed at playback.
                            entityManagedState.ClearPath();
                            entityManagedState.CancelCurrentPathRequest();

                            commandBufer.SetComponentEnabled<TrafficDefaultTag>(entity, true);

                            commandBufer.RemoveComponent<TrafficFixedRouteTag>(entity);

                            commandBufer.RemoveComponent<TrafficFixedRouteComponent>(entity);
                            commandBufer.RemoveComponent<FixedRouteNodeElement>(entity);
                            commandBufer.RemoveComponent<PathAgentComponent>(entity);
                            commandBufer.RemoveComponent<PathAgentUpdateState>(entity);

                            // A vehicle in the no-target idle state is woken: it requests a next
                            // traffic node and its NoTarget idle state is removed. The state copy
                            // is written back to the lookup at once, while the tag changes wait
                            // for playback.
                            if (noTargetTagLookup.HasComponent(entity))
                            {
                                commandBufer.SetComponentEnabled<TrafficNextTrafficNodeRequestTag>(entity, true);
                                var trafficStateComponent = trafficStateComponentLookup[entity];
                                TrafficStateExtension.RemoveIdleState<TrafficNoTargetTag>(ref commandBufer, entity, ref trafficStateComponent, TrafficIdleState.NoTarget);
                                trafficStateComponentLookup[entity] = trafficStateComponent;
                            }

                            commandBufer.RemoveComponent<DestinationPoint>(entity);
                            commandBufer.RemoveComponent<AutoRepathPolicy>(entity);
                            commandBufer.RemoveComponent<AgentMovementPlane>(entity);
                            commandBufer.RemoveComponent<ManagedState>(entity);
                        }
                        break;

                    case EventType.AddComponentsNoStructural:
                        {
                            // For entities that already carry the components, only the two tags'
                            // enabled flags are swapped, so no archetype change happens.
                            commandBufer.SetComponentEnabled<TrafficDefaultTag>(entity, false);
                            commandBufer.SetComponentEnabled<TrafficFixedRouteTag>(entity, true);
                        }
                        break;

                    case EventType.RemoveComponentsNoStructural:
                        {
                            // This does the same cleanup as RemoveComponents, but the A*
                            // components stay on the entity and only the tags return to default
                            // driving.
                            var entityManagedState = state.EntityManager.GetComponentData<ManagedState>(entity);

                            entityManagedState.ClearPath();
                            entityManagedState.CancelCurrentPathRequest();

                            commandBufer.SetComponentEnabled<TrafficDefaultTag>(entity, true);
                            commandBufer.SetComponentEnabled<TrafficFixedRouteTag>(entity, false);

                            if (noTargetTagLookup.HasComponent(entity))
                            {
                                commandBufer.SetComponentEnabled<TrafficNextTrafficNodeRequestTag>(entity, true);
                                var trafficStateComponent = trafficStateComponentLookup[entity];
                                TrafficStateExtension.RemoveIdleState<TrafficNoTargetTag>(ref commandBufer, entity, ref trafficStateComponent, TrafficIdleState.NoTarget);
                                trafficStateComponentLookup[entity] = trafficStateComponent;
                            }
                        }
                        break;
                }
            }

            commandBufer.Playback(state.EntityManager);
            commandBufer.Dispose();
        }

        /// <summary>
        /// Chooses the branch in OnUpdate. A value with no matching case is dequeued and dropped.
        /// </summary>
        internal enum EventType
        {
            AddComponents = 0,
            RemoveComponents = 1,
            AddComponentsNoStructural = 2,
            RemoveComponentsNoStructural = 3,
        }

        /// <summary>
        /// One entry per requested change, so an entity can appear more than once, and each entry
        /// is applied in turn.
        /// </summary>
        internal struct EventData
        {
            public Entity Entity;
            public EventType Type;
        }
    }

    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct AstarUpdateStateEventSystem : ISystem
    {
        /// <summary>
        /// Follows the same queue pattern as the structural system: persistent storage, shared
        /// through the Singleton and drained in OnUpdate.
        /// </summary>
        private NativeQueue<EventData> eventQueue;
        private EntityQuery npcQuery;

        void ISystem.OnCreate(ref SystemState systemState)
        {
            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);

            var entityManager = systemState.EntityManager;

            entityManager.AddComponentData(systemState.SystemHandle, new Singleton
            {
                eventQueue = eventQueue,
            });
        }

        [BurstCompile]
        void ISystem.OnDestroy(ref SystemState systemState)
        {
            eventQueue.Dispose();
        }

        /// <summary>
        /// Writes go straight through lookups with no command buffer, so the entity must already
        /// have PathAgentComponent and PathAgentUpdateState.
        /// </summary>
        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState systemState)
        {
            if (eventQueue.Count == 0)
                return;

            var pathAgentComponentLookup = SystemAPI.GetComponentLookup<PathAgentComponent>();
            var pathAgentUpdateStateLookup = SystemAPI.GetComponentLookup<PathAgentUpdateState>();

            while (eventQueue.Count > 0)
            {
                var eventData = eventQueue.Dequeue();

                var entity = eventData.Entity;
                var status = eventData.Status;

                // The component is replaced by a new value that carries only the status. If one
                // entity is queued twice in a drain, the later status is kept.
                pathAgentComponentLookup[entity] = new PathAgentComponent() { Status = status };
                // The flag is enabled on every event, even when the status is unchanged.
                pathAgentUpdateStateLookup.SetComponentEnabled(entity, true);
            }
        }

        public struct Singleton : IComponentData
        {
            public NativeQueue<EventData> eventQueue;

            /// <summary>
            /// The posted status takes effect on this system's next OnUpdate.
            /// </summary>
            public void UpdateState(Entity entity, PathStatus status)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, Status = status });
            }
        }

        public struct EventData
        {
            public Entity Entity;
            public PathStatus Status;
        }
    }
}
