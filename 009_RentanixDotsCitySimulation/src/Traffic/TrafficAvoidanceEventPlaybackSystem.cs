/*
 * Owns the queue that avoidance events travel through and applies those events on the main thread.
 * OnCreate creates a persistent UnsafeQueue and puts a copy of its handle in a Singleton on the
 * system's own entity. Other code enqueues through that handle, and each OnUpdate drains
 * everything queued so far, in order. Adding or removing TrafficCustomDestinationComponent is a
 * structural change, so it is done here through the EntityManager. OnDestroy frees the queue, and
 * the Singleton's handle must not be used after that.
 */
using Rentanix.DotsCity.Simulation.Road;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Plays back on the main thread the avoidance events the avoidance jobs queue: a car gets a
    /// custom destination (TrafficCustomDestinationComponent, set afresh when it has one), loses it,
    /// or starts a lane change to the path CustomValue, the change-lane config's distance ahead.
    /// </summary>
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    [DisableAutoCreation]
    public partial struct TrafficAvoidanceEventPlaybackSystem : ISystem
    {
        /// <summary>
        /// Other systems read this to queue events; its EventQueue shares storage with the system's
        /// own field.
        /// </summary>
        public struct Singleton : IComponentData
        {
            public UnsafeQueue<AvoidanceEventData> EventQueue;

            /// <summary>
            /// Queues the removal of the car's custom destination.
            /// </summary>
            public void RemoveEventTag(Entity entity)
            {
                // Goes through a parallel writer so parallel jobs can call it. Only Entity and
                // EventType are set; the other fields keep their defaults.
                EventQueue.AsParallelWriter().Enqueue(new AvoidanceEventData { Entity = entity, EventType = EventType.RemoveComponent });
            }
        }

        public enum EventType : byte
        {
            AddComponent,
            RemoveComponent,
            ChangeLane,
        }

        /// <summary>
        /// One queued event. Destination, VehicleBoundsPoint, the two bools, AchieveDistance and
        /// CustomDuration feed AddComponent, while CustomValue is the target path index for
        /// ChangeLane.
        /// </summary>
        public struct AvoidanceEventData
        {
            public Entity Entity;
            public EventType EventType;
            public float3 Destination;
            public VehicleBoundsPoint VehicleBoundsPoint;
            public bool ReverseMovement;
            public bool CustomProcess;
            public float AchieveDistance;
            public float CustomDuration;
            public int CustomValue;
        }

        private UnsafeQueue<AvoidanceEventData> eventQueue;

        public void OnCreate(ref SystemState state)
        {
            eventQueue = new UnsafeQueue<AvoidanceEventData>(Allocator.Persistent);
            state.EntityManager.AddComponentData(state.SystemHandle, new Singleton { EventQueue = eventQueue });
        }

        public void OnDestroy(ref SystemState state)
        {
            eventQueue.Dispose();
        }

        public void OnUpdate(ref SystemState state)
        {
            var entityManager = state.EntityManager;

            // Drains the queue completely on each update, so no event waits for a later one.
            while (eventQueue.TryDequeue(out var eventData))
            {
                var entity = eventData.Entity;

                // Events for entities destroyed after they were queued are dropped.
                if (!entityManager.Exists(entity))
                {
                    continue;
                }

                switch (eventData.EventType)
                {
                    case EventType.AddComponent:
                        {
                            // Flags start at Default and gain CustomProcess and ReverseMovement
                            // from the event's bools; the destination always starts as Idle.
                            var flags = DestinationStateFlags.Default;

                            if (eventData.CustomProcess)
                            {
                                flags |= DestinationStateFlags.CustomProcess;
                            }

                            if (eventData.ReverseMovement)
                            {
                                flags |= DestinationStateFlags.ReverseMovement;
                            }

                            var customDestination = new TrafficCustomDestinationComponent
                            {
                                Destination = eventData.Destination,
                                DestinationState = DestinationState.Idle,
                                Flags = flags,
                                VehicleBoundsPoint = eventData.VehicleBoundsPoint,
                                AchieveDistance = eventData.AchieveDistance,
                                CustomDuration = eventData.CustomDuration,
                            };

                            entityManager.AddComponentData(entity, customDestination);
                            break;
                        }
                    case EventType.RemoveComponent:
                        {
                            // There is nothing to remove, so a repeated remove event for the same
                            // car does nothing.
                            if (!entityManager.HasComponent<TrafficCustomDestinationComponent>(entity))
                            {
                                break;
                            }

                            // A car leaving its custom point before it got there drives on from where it stands along its lane,
                            // to the route node ahead of its closest point and on through the rest.
                            if (!entityManager.GetComponentData<TrafficCustomDestinationComponent>(entity).Passed)
                            {
                                var graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>();
                                var path = entityManager.GetComponentData<TrafficPathComponent>(entity);
                                var position = entityManager.GetComponentData<LocalTransform>(entity).Position;
                                // nodeIndex comes back as the node nearest the car on its current
                                // path. The car's segment then starts at its own projected point,
                                // PreviousDestination, and heads to that node's point in that
                                // node's forward direction.
                                var closestPoint = graph.GetClosestPoint(path.CurrentGlobalPathIndex, position, out var nodeIndex);
                                var node = graph.GetPathNodeData(path.CurrentGlobalPathIndex, nodeIndex);
                                path.PathDirection = node.ForwardNodeDirectionType;
                                path.LocalPathNodeIndex = nodeIndex;
                                path.PreviousDestination = closestPoint;
                                path.DestinationWayPoint = graph.GetClosestPoint(path.CurrentGlobalPathIndex, nodeIndex);
                                entityManager.SetComponentData(entity, path);
                            }

                            // The component is removed in both cases, after the Passed check has
                            // read it.
                            entityManager.RemoveComponent<TrafficCustomDestinationComponent>(entity);
                            break;
                        }
                    case EventType.ChangeLane:
                        {
                            // If the change-lane config singleton or the car's
                            // TrafficChangeLaneComponent is missing, the event is ignored.
                            if (!SystemAPI.TryGetSingleton<TrafficChangeLaneConfigReference>(out var changeLaneConfig)
                                || !entityManager.HasComponent<TrafficChangeLaneComponent>(entity))
                            {
                                break;
                            }

                            var graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>();
                            var position = entityManager.GetComponentData<LocalTransform>(entity).Position;
                            // The change point lies ChangeLaneDistance along path CustomValue,
                            // measured from the car's position.
                            var point = graph.GetPositionOnRoad(eventData.CustomValue, position, changeLaneConfig.Config.Value.ChangeLaneDistance, out _);
                            var path = entityManager.GetComponentData<TrafficPathComponent>(entity);
                            var destination = entityManager.GetComponentData<TrafficDestinationComponent>(entity);
                            destination.Destination = point;
                            // The old waypoint becomes the start of the segment, so the car heads
                            // from it to the change point.
                            path.PreviousDestination = path.DestinationWayPoint;
                            path.DestinationWayPoint = point;
                            entityManager.SetComponentData(entity, path);
                            entityManager.SetComponentData(entity, destination);
                            // Replacing the whole component leaves ReachedTarget and Complete at
                            // their default of false.
                            entityManager.SetComponentData(entity, new TrafficChangeLaneComponent { TargetPathGlobalIndex = eventData.CustomValue, Destination = point });
                            // With this tag on, TrafficChangeLaneSystem only waits for
                            // ReachedTarget and then completes the change.
                            entityManager.SetComponentEnabled<TrafficChangingLaneEventTag>(entity, true);
                            break;
                        }
                }
            }
        }
    }
}
