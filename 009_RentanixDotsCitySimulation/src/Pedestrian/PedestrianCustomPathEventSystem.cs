/*
 * Buffers pedestrian route commands (find, recalculate, start) in a persistent queue and applies
 * them on the main thread. The queue is shared through a singleton component on the system entity.
 * Other systems read that singleton and call its methods to enqueue commands. Each update drains
 * at most the configured agent count of events, writing path requests, agent status and enableable
 * flags. If events remain, the next two updates are skipped before draining resumes, which spreads
 * large bursts over several frames.
 */
using System.Runtime.CompilerServices;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct PedestrianCustomPathEventSystem : ISystem
    {
        internal enum EventType
        {
            FindPath,
            RecalculatePath,
            StartPath,
        }

        internal struct EventData
        {
            public Entity Entity;
            public Entity TargetEntity;
            public EventType Type;
        }

        /// <summary>
        /// The singleton holds a copy of the NativeQueue handle, so enqueues through it land in the
        /// system's own queue. It is usable only until OnDestroy disposes that queue.
        /// </summary>
        public struct Singleton : IComponentData
        {
            internal NativeQueue<EventData> eventQueue;

            /// <summary>
            /// Only FindPath sets a target; the other commands leave TargetEntity at its default.
            /// </summary>
            public void FindPath(Entity entity, Entity targetEntity)
            {
                eventQueue.Enqueue(new EventData()
                {
                    Entity = entity,
                    TargetEntity = targetEntity,
                    Type = EventType.FindPath
                });
            }

            public void RecalculatePath(Entity entity)
            {
                eventQueue.Enqueue(new EventData()
                {
                    Entity = entity,
                    Type = EventType.RecalculatePath
                });
            }

            public void StartPath(Entity entity)
            {
                eventQueue.Enqueue(new EventData()
                {
                    Entity = entity,
                    Type = EventType.StartPath
                });
            }
        }

        private NativeQueue<EventData> eventQueue;

        private EntityQuery npcQuery;

        /// <summary>
        /// skipped counts updates passed over in the current throttling window, maxSkipped bounds
        /// that window, and skip marks that a window is active.
        /// </summary>
        private int skipped;
        private int maxSkipped;
        private bool skip;

        void ISystem.OnCreate(ref SystemState state)
        {
            // With a value of 2, after a partial drain the system idles for two updates and
            // resumes processing on the third.
            maxSkipped = 2;

            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);

            var em = state.EntityManager;

            em.AddComponentData(state.SystemHandle, new Singleton()
            {
                eventQueue = this.eventQueue
            });

            // The config singleton supplies AgentCount, which caps how many events one update may
            // process.
            state.RequireForUpdate<PedestrianPathAgentConfigReference>();
        }

        [BurstCompile]
        void ISystem.OnDestroy(ref SystemState state)
        {
            eventQueue.Dispose();
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            if (eventQueue.Count == 0)
            {
                return;
            }

            // For example, with AgentCount 100 and 250 queued events, 100 are processed, then two
            // updates are skipped, then 100 more are processed, and so on.
            if (skip)
            {
                if (skipped < maxSkipped)
                {
                    skipped++;
                    return;
                }
                else
                {
                    skip = false;
                }
            }

            var destinationLookup = SystemAPI.GetComponentLookup<DestinationComponent>(true);
            var pathRequestLookup = SystemAPI.GetComponentLookup<PedestrianPathfindingSystem.PathRequest>();
            var agentLookup = SystemAPI.GetComponentLookup<PathAgentComponent>();
            var pathAgentUpdateStateLookup = SystemAPI.GetComponentLookup<PathAgentUpdateState>();
            var arriveTargetLookup = SystemAPI.GetComponentLookup<CustomReachTargetTag>();

            var pathAgentConfig = SystemAPI.GetSingleton<PedestrianPathAgentConfigReference>();

            var remainingCount = pathAgentConfig.Config.Value.AgentCount;
            int counter = 0;

            while (eventQueue.Count > 0)
            {
                var value = eventQueue.Dequeue();
                var entity = value.Entity;
                var eventType = value.Type;

                switch (eventType)
                {
                    case EventType.FindPath:
                        {
                            // An entity without a DestinationComponent gets no request, but its
                            // event still counts toward the cap.
                            if (destinationLookup.TryGetComponent(entity, out var destinationValue))
                            {
                                // Index records the event's position within this update's batch.
                                pathRequestLookup[entity] = new PedestrianPathfindingSystem.PathRequest()
                                {
                                    StartNode = destinationValue.DestinationNode,
                                    TargetNode = value.TargetEntity,
                                    Index = counter
                                };

                                agentLookup[entity] = new PathAgentComponent()
                                {
                                    Status = PathStatus.WaitingForPath
                                };

                                pathRequestLookup.SetComponentEnabled(entity, true);
                                // Enabling the custom-reach tag is what lets the invoker system
                                // report this agent later.
                                arriveTargetLookup.SetComponentEnabled(entity, true);
                            }
                        }

                        break;
                    case EventType.RecalculatePath:
                        {
                            // The continue skips the counter and cap decrement below, so an
                            // already completed agent does not use up the per-update budget.
                            if (agentLookup[entity].Status == PathStatus.Complete)
                            {
                                continue;
                            }

                            agentLookup[entity] = new PathAgentComponent()
                            {
                                Status = PathStatus.WaitingForPath
                            };

                            pathRequestLookup.SetComponentEnabled(entity, true);
                            arriveTargetLookup.SetComponentEnabled(entity, true);
                        }

                        break;
                    case EventType.StartPath:
                        {
                            agentLookup[entity] = new PathAgentComponent()
                            {
                                Status = PathStatus.OnTheWay
                            };

                            // Enabling the update flag makes the invoker system raise the OnTheWay
                            // status on its next run.
                            pathAgentUpdateStateLookup.SetComponentEnabled(entity, true);
                        }

                        break;
                    default:
                        break;
                }

                counter++;
                remainingCount--;

                if (remainingCount == 0)
                {
                    break;
                }
            }

            // Leftover events open a new throttling window with the skip counter reset.
            if (eventQueue.Count != 0 && !skip)
            {
                skip = true;
                skipped = 0;
            }
        }
    }
}
