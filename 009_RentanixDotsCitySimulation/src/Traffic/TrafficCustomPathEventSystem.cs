/*
 * Queues path commands for traffic agents and applies them to their ECS components in throttled
 * batches. Callers read the Singleton component from this system's entity and enqueue FindPath,
 * RecalculatePath or StartPath events. OnUpdate then dequeues up to the configured agent count,
 * writing PathRequest and PathAgentComponent and switching the agent from its default tag to the
 * fixed-route tag. If events are still queued after a batch, the next two updates are skipped
 * before draining resumes. StartPath enables PathAgentUpdateState, which
 * TrafficCustomPathEventInvokerSystem reports and then clears.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct TrafficCustomPathEventSystem : ISystem
    {
        private NativeQueue<EventData> eventQueue;
        private EntityQuery npcQuery;
        /// <summary>
        /// skipped counts the updates passed over since a batch left events queued; skip marks that
        /// pause, and maxSkipped sets its length.
        /// </summary>
        private int skipped;
        private int maxSkipped;
        private bool skip;

        public void OnCreate(ref SystemState state)
        {
            maxSkipped = 2;
            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);

            var em = state.EntityManager;
            // The Singleton holds a copy of the NativeQueue handle, so events enqueued through it
            // land in the queue that OnUpdate drains. It stops being usable once OnDestroy
            // disposes the queue.
            em.AddComponentData(state.SystemHandle, new Singleton() { eventQueue = eventQueue });

            // OnUpdate reads the per-frame batch size from this singleton.
            state.RequireForUpdate<TrafficPathAgentConfigReference>();
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            eventQueue.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            if (eventQueue.Count == 0)
                return;

            // Example with maxSkipped 2: the batch in frame N leaves events queued. Frames N+1 and
            // N+2 return here, and frame N+3 clears skip and processes the next batch.
            if (skip)
            {
                if (skipped < maxSkipped)
                {
                    skipped++;
                    return;
                }

                skip = false;
            }

            var trafficPathLookup = SystemAPI.GetComponentLookup<TrafficPathComponent>(true);
            var pathRequestLookup = SystemAPI.GetComponentLookup<TrafficPathfindingSystem.PathRequest>(false);
            var pathAgentComponentLookup = SystemAPI.GetComponentLookup<PathAgentComponent>(false);
            var pathAgentUpdateStateLookup = SystemAPI.GetComponentLookup<PathAgentUpdateState>(false);
            var trafficDefaultTagLookup = SystemAPI.GetComponentLookup<TrafficDefaultTag>(false);
            var trafficFixedTagLookup = SystemAPI.GetComponentLookup<TrafficFixedRouteTag>(false);

            // Per-frame budget of processed events. If AgentCount is zero or below, the counter
            // never reaches zero, so the whole queue is drained in one update.
            int maxCount = SystemAPI.GetSingleton<TrafficPathAgentConfigReference>().Config.Value.AgentCount;
            // Numbers the requests in the order they are taken this frame and is stored as
            // PathRequest.Index.
            int pathIndex = 0;

            while (eventQueue.Count > 0)
            {
                var item = eventQueue.Dequeue();
                var entity = item.Entity;
                var type = item.Type;

                switch (type)
                {
                    case EventType.FindPath:

                        // Entities without TrafficPathComponent are dropped, but they still use up
                        // budget and a pathIndex.
                        if (trafficPathLookup.TryGetComponent(entity, out var agentPath))
                        {
                            // The FindPath overload without a destination leaves Destination at
                            // its default zero vector.
                            pathRequestLookup[entity] = new TrafficPathfindingSystem.PathRequest()
                            {
                                StartPathIndex = agentPath.CurrentGlobalPathIndex,
                                TargetNode = item.TargetEntity,
                                Destination = item.Destination,
                                Index = pathIndex
                            };

                            // Assigning a new struct resets every field except Status to its
                            // default.
                            pathAgentComponentLookup[entity] = new PathAgentComponent()
                            {
                                Status = PathStatus.WaitingForPath,
                            };

                            pathRequestLookup.SetComponentEnabled(entity, true);
                            // Moves the agent from default traffic onto a fixed route, which is
                            // also what TrafficCustomPathEventInvokerSystem filters on.
                            trafficDefaultTagLookup.SetComponentEnabled(entity, false);
                            trafficFixedTagLookup.SetComponentEnabled(entity, true);
                        }

                        break;

                    case EventType.RecalculatePath:

                        // continue skips the counter updates below, so completed agents use no
                        // budget.
                        if (pathAgentComponentLookup[entity].Status == PathStatus.Complete)
                            continue;

                        // Path invalidated
                        pathAgentComponentLookup[entity] = new PathAgentComponent()
                        {
                            Status = PathStatus.WaitingForPath,
                        };

                        // The PathRequest already on the entity is reused unchanged, so the start
                        // index, target and destination come from the last FindPath.
                        pathRequestLookup.SetComponentEnabled(entity, true);
                        trafficDefaultTagLookup.SetComponentEnabled(entity, false);
                        trafficFixedTagLookup.SetComponentEnabled(entity, true);
                        break;

                    case EventType.StartPath:

                        pathAgentComponentLookup[entity] = new PathAgentComponent()
                        {
                            Status = PathStatus.OnTheWay,
                        };

                        // TrafficCustomPathEventInvokerSystem sees this flag and raises OnTheWay
                        // for the entity.
                        pathAgentUpdateStateLookup.SetComponentEnabled(entity, true);
                        break;
                }

                pathIndex++;

                maxCount--;

                if (maxCount == 0)
                {
                    break;
                }
            }

            // Events left over start the skip pause checked at the top of OnUpdate.
            if (eventQueue.Count != 0 && !skip)
            {
                skip = true;
                skipped = 0;
            }
        }

        /// <summary>
        /// Public entry point, kept as a component on the system entity, that queues commands for
        /// the next OnUpdate instead of writing components directly.
        /// </summary>
        public struct Singleton : IComponentData
        {
            internal NativeQueue<EventData> eventQueue;

            public void FindPath(
                Entity entity,
                Entity targetEntity)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, TargetEntity = targetEntity, Type = EventType.FindPath });
            }

            public void FindPath(
                Entity entity,
                Entity targetEntity,
                float3 destination)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, TargetEntity = targetEntity, Destination = destination, Type = EventType.FindPath });
            }

            public void RecalculatePath(
                Entity entity)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, Type = EventType.RecalculatePath });
            }

            public void StartPath(
                Entity entity)
            {
                eventQueue.Enqueue(new EventData() { Entity = entity, Type = EventType.StartPath });
            }
        }

        internal struct EventData
        {
            public Entity Entity;
            public Entity TargetEntity;
            public float3 Destination;
            public EventType Type;
        }

        internal enum EventType
        {
            FindPath,
            RecalculatePath,
            StartPath,
        }
    }
}
