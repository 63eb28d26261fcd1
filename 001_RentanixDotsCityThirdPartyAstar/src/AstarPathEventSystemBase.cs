/*
 * Turns path requests for entities into A* searches and feeds the results back into ECS components
 * on the main thread. SetTarget and the path completion callback only enqueue events and set
 * Enabled, so the system runs only when something is waiting. OnUpdate drains the queue and
 * switches itself off again. A request builds an ABPath, records its owner in callbacks and marks
 * the agent Running. The callback parks a successful path in binding and queues Found or NotFound,
 * which the next update turns into PathFound, after PathOnCompleteInternal has used the path, or
 * into TargetIsNotFound.
 */
using Pathfinding;
using Pathfinding.ECS;
using Rentanix.DotsCity.Simulation.Navigation;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Hybrid.Baking;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public abstract partial class AstarPathEventSystemBase : SystemBase
    {
        public Dictionary<Entity, Entity> Targets => targets;

        protected AstarEntityGraphBase astarGraph;

        private Dictionary<Entity, Entity> targets = new Dictionary<Entity, Entity>();
        /// <summary>
        /// Maps each path in flight to the entity that asked for it, so Path_OnComplete can find
        /// the owner; an entry lasts from scheduling until the callback fires.
        /// </summary>
        private Dictionary<Path, Entity> callbacks = new Dictionary<Path, Entity>();
        /// <summary>
        /// Successful paths waiting for the next update to apply them; a new FindPath for the same
        /// entity discards any waiting result, so a stale path is never applied.
        /// </summary>
        private Dictionary<Entity, Path> binding = new Dictionary<Entity, Path>();

        private NativeQueue<EventData> eventQueue;

        [Preserve]
        protected AstarPathEventSystemBase()
        {
        }

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);
            Enabled = false;
        }

        [Preserve]
        protected override void OnDestroy()
        {
            base.OnDestroy();
            eventQueue.Dispose();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var localTransformLookup = GetComponentLookup<LocalTransform>(true);
            var destinationPointLookup = GetComponentLookup<DestinationPoint>();
            var autoRepathPolicyLookup = GetComponentLookup<Pathfinding.ECS.AutoRepathPolicy>();
            var pathAgentComponentLookup = GetComponentLookup<PathAgentComponent>();
            var pathAgentUpdateStateLookup = GetComponentLookup<PathAgentUpdateState>();

            OnStartUpdate();

            // Events are handled in queue order. A Found queued before a newer FindPath for the
            // same entity is still applied, while one queued after it finds its binding already
            // removed and is skipped.
            while (eventQueue.Count > 0)
            {
                var eventData = eventQueue.Dequeue();
                var entity = eventData.Entity;
                var eventType = eventData.Type;
                var targetEntity = eventData.TargetEntity;

                switch (eventType)
                {
                    // SetTarget never sets Type, so its events carry the enum's default value,
                    // which is FindPath.
                    case EventType.FindPath:

                        if (!targets.ContainsKey(entity))
                        {
                            targets.Add(entity, targetEntity);
                        }

                        if (binding.ContainsKey(entity))
                        {
                            binding.Remove(entity);
                        }

                        // Both agent and target need a LocalTransform to supply the start and end
                        // points; otherwise the agent is marked Error and no search is made.
                        if (localTransformLookup.HasComponent(entity) && localTransformLookup.HasComponent(targetEntity))
                        {
                            targets[entity] = targetEntity;

                            var startPosition = GetStartPosition(entity, localTransformLookup);
                            var endPosition = localTransformLookup[targetEntity].Position;

                            // This is a struct copy; it is written back through the lookup after
                            // it has recorded this recalculation.
                            var autoRepathPolicy = autoRepathPolicyLookup[entity];

                            var agentMovementPlane = new AgentMovementPlane(Quaternion.identity);
                            var managedState = base.EntityManager.GetComponentData<ManagedState>(entity);

                            var destinationPoint = new DestinationPoint
                            {
                                destination = endPosition,
                            };

                            var path = ABPath.Construct(startPosition, endPosition, Path_OnComplete);

                            path.UseSettings(managedState.pathfindingSettings);
                            path.nnConstraint.graphMask = eventData.GraphMask;

                            // Registered before SetPath, so the owner is already recorded however
                            // soon the completion callback runs.
                            callbacks.Add(path, entity);

                            ManagedState.SetPath(path, managedState, ref agentMovementPlane, ref destinationPoint);
                            autoRepathPolicy.OnScheduledPathRecalculation(destinationPoint.destination, (float)World.DefaultGameObjectInjectionWorld.Time.ElapsedTime);
                            
                            destinationPointLookup[entity] = destinationPoint;
                            autoRepathPolicyLookup[entity] = autoRepathPolicy;

                            // Running signals that a search is in progress; its outcome arrives in
                            // a later update as a Found or NotFound event.
                            UpdateStatus(
                                ref pathAgentComponentLookup, 
                                ref pathAgentUpdateStateLookup, 
                                entity, 
                                PathStatus.Running);
                        }
                        else
                        {
                            UpdateStatus(
                                ref pathAgentComponentLookup,
                                ref pathAgentUpdateStateLookup,
                                entity, 
                                PathStatus.Error);
                        }

                        break;
                    case EventType.NotFound:
                        
                        if (pathAgentComponentLookup.HasComponent(entity))
                        {
                            UpdateStatus(
                                    ref pathAgentComponentLookup,
                                    ref pathAgentUpdateStateLookup,
                                    entity, 
                                    PathStatus.TargetIsNotFound);
                        }

                        break;
                    case EventType.Found:

                        // Without a waiting binding the event is stale, superseded by a newer
                        // FindPath, and it is dropped.
                        if (binding.TryGetValue(entity, out var foundPath))
                        {
                            binding.Remove(entity);

                            // If the entity has lost its PathAgentComponent in the meantime,
                            // nothing is applied, but the binding is still removed.
                            if (pathAgentComponentLookup.HasComponent(entity))
                            {
                                PathOnCompleteInternal(foundPath, entity, localTransformLookup);

                                UpdateStatus(
                                    ref pathAgentComponentLookup, 
                                    ref pathAgentUpdateStateLookup, 
                                    entity, 
                                    PathStatus.PathFound);
                            }
                        }

                        break;
                }
            }

            Enabled = false;
        }

        protected virtual void OnStartUpdate()
        {

        }

        /// <summary>
        /// Replaces the whole PathAgentComponent with one that holds only the status, and enables
        /// PathAgentUpdateState so code watching that flag sees the change.
        /// </summary>
        private void UpdateStatus(ref ComponentLookup<PathAgentComponent> pathAgentComponentLookup, ref ComponentLookup<PathAgentUpdateState> pathAgentUpdateStateLookup, Entity entity, PathStatus status)
        {
            pathAgentComponentLookup[entity] = new PathAgentComponent { Status = status };
            pathAgentUpdateStateLookup.SetComponentEnabled(entity, true);
        }

        public void Initialize(AstarEntityGraphBase astarGraph)
        {
            this.astarGraph = astarGraph;
        }

        public void SetTarget(Entity entity, Entity endNode, GraphMask graphMask)
        {
            eventQueue.Enqueue(new EventData
            {
                Entity = entity,
                TargetEntity = endNode,
                GraphMask = graphMask,
            });

            Enabled = true;
        }

        public void RemoveEntity(Entity entity)
        {
            if (targets.ContainsKey(entity))
            {
                targets.Remove(entity);
            }
        }

        /// <summary>
        /// The default start point is the agent's own position; derived classes can override this
        /// to pick another point.
        /// </summary>
        protected virtual float3 GetStartPosition(Entity entity, in ComponentLookup<LocalTransform> componentLookup)
        {
            return componentLookup[entity].Position;
        }

        /// <summary>
        /// Runs once per path. It unsubscribes itself, drops the path from callbacks and passes the
        /// outcome through the queue instead of touching components directly.
        /// </summary>
        void Path_OnComplete(Path path)
        {
            path.callback -= Path_OnComplete;

            Entity entity = callbacks[path];
            callbacks.Remove(path);

            Enabled = true;

            if (path.error)
            {
                eventQueue.Enqueue(new EventData
                {
                    Entity = entity,
                    Type = EventType.NotFound
                });

                return;
            }

            // The path object is kept until the Found event is handled, and PathOnCompleteInternal
            // reads it there.
            binding.Add(entity, path);

            eventQueue.Enqueue(new EventData
            {
                Entity = entity,
                Type = EventType.Found
            });
        }

        /// <summary>
        /// Called on the main thread during OnUpdate, only for a successful path whose entity still
        /// has PathAgentComponent; derived classes copy the result into their own components.
        /// </summary>
        protected abstract void PathOnCompleteInternal(Path path, Entity entity, in ComponentLookup<LocalTransform> localTransformLookup);

        private struct EventData
        {
            public Entity Entity;
            public Entity TargetEntity;
            public GraphMask GraphMask;
            public EventType Type;
        }

        private enum EventType
        {
            FindPath,
            NotFound,
            Found,
        }
    }
}
