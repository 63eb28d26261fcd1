/*
 * Steers driven traffic vehicles toward a per-entity custom destination point, then returns them
 * to their lane path. The system runs only while some entity has both the driver tag and the
 * custom destination component, and each update it schedules one single-threaded entity job with
 * the avoidance event queue, the path graph, the config blob and the world time. The first time
 * the job sees a destination in the Idle state it sets it up. After that it tracks the distance
 * from a chosen point on the vehicle, slows it for targets off to the side and pushes back the
 * expiry while the throttle is zero. Once the target is reached or the deadline passes, it snaps
 * the path state to the nearest node of the current path and marks the result Achieved or Expired.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    using Rentanix.DotsCity.Core;
    using Rentanix.DotsCity.Simulation.Car;
    using Rentanix.DotsCity.Simulation.Road;
    using Rentanix.Extensions;
    using Rentanix.Gameplay.Road;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Collections.LowLevel.Unsafe;
    using Unity.Entities;
    using Unity.Mathematics;
    using Unity.Transforms;

    [UpdateInGroup(typeof(SimulationGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficCustomDestinationSystem : ISystem
    {
        /// <summary>
        /// Limit on the absolute cosine between the flattened forward and the direction to the
        /// target. Below 0.4 the target sits roughly sideways, between about 66 and 114 degrees off
        /// the heading.
        /// </summary>
        private const float SidePointDotValue = 0.4f;

        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithAll<HasDriverTag, TrafficCustomDestinationComponent>().Build();

            // Without matching entities the update is skipped, so the singletons fetched in
            // OnUpdate are only looked up while there is work.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var customDestinationJob = new CustomDestinationJob()
            {
                EventQueue = SystemAPI.GetSingleton<TrafficAvoidanceEventPlaybackSystem.Singleton>(),
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                TrafficCustomDestinationConfigReference = SystemAPI.GetSingleton<TrafficCustomDestinationConfigReference>(),
                Time = (float)state.WorldUnmanaged.Time.ElapsedTime,
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
            };

            // Schedule, not ScheduleParallel, runs the job on one worker, so writes to the shared
            // event queue are not concurrent within this job.
            state.Dependency = customDestinationJob.Schedule(state.Dependency);
        }

        [WithNone(typeof(TrafficSwitchTargetNodeRequestTag))]
        [WithAll(typeof(HasDriverTag))]
        [BurstCompile]
        private partial struct CustomDestinationJob : IJobEntity
        {
            /// <summary>
            /// The safety system would otherwise reject writing into the queue's container from
            /// inside the job.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            public TrafficAvoidanceEventPlaybackSystem.Singleton EventQueue;
            [ReadOnly] public PathGraphSystem.Singleton Graph;
            [ReadOnly] public TrafficCustomDestinationConfigReference TrafficCustomDestinationConfigReference;
            [ReadOnly] public float Time;
            [ReadOnly] public float DeltaTime;

            private void Execute(Entity entity, ref TrafficPathComponent trafficPathComponent,
                                                ref TrafficDestinationComponent trafficDestinationComponent,
                                                ref TrafficCustomDestinationComponent customDestinationComponent,
                                                ref SpeedComponent speedComponent,
                                                in VehicleInputReader vehicleInputReader,
                                                in BoundsComponent boundsComponent,
                                                in LocalTransform transform)
            {
                if (customDestinationComponent.Passed)
                {
                    return;
                }

                var position = transform.Position;
                var dirToTarget = math.normalize(customDestinationComponent.Destination - position);

                // One-time setup: Idle becomes WaitingForAchieve, so this block runs once per
                // destination assignment.
                if (customDestinationComponent.DestinationState == DestinationState.Idle)
                {
                    customDestinationComponent.DestinationState = DestinationState.WaitingForAchieve;
                    trafficPathComponent.DestinationWayPoint = customDestinationComponent.Destination;
                    // A custom speed limit of zero means "use the config default".
                    speedComponent.LaneLimit = customDestinationComponent.CustomSpeedLimit == 0 ? TrafficCustomDestinationConfigReference.Config.Value.DefaultSpeedLimit : customDestinationComponent.CustomSpeedLimit;
                    trafficPathComponent.PathDirection = customDestinationComponent.ReverseMovement ? PathForwardType.Backward : PathForwardType.Forward;

                    if (customDestinationComponent.AchieveDistance == 0)
                    {
                        customDestinationComponent.AchieveDistance = TrafficCustomDestinationConfigReference.Config.Value.DefaultAchieveDistance;
                    }

                    var duration = customDestinationComponent.CustomDuration;

                    // A CustomDuration of -1 disables expiry, because DisableTimestamp 0 never
                    // passes the "greater than zero" check below. A duration of 0 takes the config
                    // default, and if that default is also 0 the timestamp is left as it was. For
                    // example, with Time 10 and a duration of 5, the deadline is 15.
                    if (duration != -1)
                    {
                        if (duration == 0)
                        {
                            duration = TrafficCustomDestinationConfigReference.Config.Value.DefaultDuration;
                        }

                        if (duration != 0)
                        {
                            customDestinationComponent.DisableTimestamp = Time + duration;
                        }
                    }
                    else
                    {
                        customDestinationComponent.DisableTimestamp = 0;
                    }
                }

                var forwardDir = transform.Forward();
                // The target direction is taken from the transform's centre before the bounds
                // offset below is applied.
                var dot = math.dot(dirToTarget, forwardDir.Flat());

                switch (customDestinationComponent.VehicleBoundsPoint)
                {
                    case VehicleBoundsPoint.ForwardPoint:
                        // Measures from the front or rear face, using the half-length along z, so
                        // the achieve distance applies to that end of the vehicle.
                        position += transform.Forward() * boundsComponent.Extents.z;
                        break;
                    case VehicleBoundsPoint.BackwardPoint:
                        position -= transform.Forward() * boundsComponent.Extents.z;
                        break;
                }

                var distance = math.distance(customDestinationComponent.Destination, position);

                // DistanceToEndOfPath still uses the lane destination, while the waypoint distance
                // uses the custom target.
                trafficDestinationComponent.DistanceToEndOfPath = math.distance(trafficDestinationComponent.Destination, position);
                trafficDestinationComponent.DistanceToWaypoint = distance;

                // This overrides the lane limit set during setup, for vehicles close to a target
                // that is beside them rather than ahead.
                if (TrafficCustomDestinationConfigReference.Config.Value.CheckSidePoint && math.abs(dot) < SidePointDotValue && distance < TrafficCustomDestinationConfigReference.Config.Value.SidePointDistance)
                {
                    speedComponent.LaneLimit = TrafficCustomDestinationConfigReference.Config.Value.SidePointSpeedLimit;
                }

                if (vehicleInputReader.Throttle == 0)
                {
                    // While the vehicle is stopped, the deadline moves forward. It gains one extra
                    // second on the first idle frame, then DeltaTime each frame, so the waiting
                    // time does not use up the duration. Timestamps of 0 (no expiry) stay
                    // untouched.
                    if (customDestinationComponent.DisableTimestamp > 0)
                    {
                        if (!customDestinationComponent.Idle)
                        {
                            customDestinationComponent.DisableTimestamp++;
                            customDestinationComponent.Flags = customDestinationComponent.Flags.AddFlag(DestinationStateFlags.Idle);
                        }

                        customDestinationComponent.DisableTimestamp += DeltaTime;
                    }
                }
                else
                {
                    if (customDestinationComponent.Idle)
                    {
                        customDestinationComponent.Flags = customDestinationComponent.Flags.RemoveFlag(DestinationStateFlags.Idle);
                    }
                }

                // Reaching the target takes priority, so a vehicle that arrives exactly at the
                // deadline counts as Achieved rather than Expired.
                var isCustomTargetAchieved = distance < customDestinationComponent.AchieveDistance;

                var timestampReached = false;

                if (!isCustomTargetAchieved && customDestinationComponent.DisableTimestamp > 0 && Time >= customDestinationComponent.DisableTimestamp)
                {
                    timestampReached = true;
                }

                if (isCustomTargetAchieved || timestampReached)
                {
                    // The nearest point is searched from the real transform position, not the
                    // offset bounds point, on the path the vehicle was last on.
                    var closestPoint = Graph.GetClosestPoint(trafficPathComponent.CurrentGlobalPathIndex, transform.Position, out int closestPointIndex);

                    var pathData = Graph.GetPathData(trafficPathComponent.CurrentGlobalPathIndex);
                    var closestPointNodeData = Graph.GetPathNodeData(pathData, closestPointIndex);

                    trafficPathComponent.PathDirection = closestPointNodeData.ForwardNodeDirectionType;
                    // Targets the node after the closest one, clamped to the last node. With
                    // NodeCount 5 and closest index 4, index 5 is clamped to 4.
                    trafficPathComponent.LocalPathNodeIndex = math.clamp(closestPointIndex + 1, 0, pathData.NodeCount - 1);

                    trafficPathComponent.DestinationWayPoint = closestPoint;
                    speedComponent.LaneLimit = closestPointNodeData.SpeedLimit;

                    // Passed is not set here, so the job keeps visiting this entity and
                    // recomputing distances. Setup does not repeat, because the state is no longer
                    // Idle.
                    customDestinationComponent.DestinationState = isCustomTargetAchieved ? DestinationState.Achieved : DestinationState.Expired;

                    if (!customDestinationComponent.CustomProcess)
                    {
                        // When CustomProcess is set, the event tag is left on the entity.
                        EventQueue.RemoveEventTag(entity);
                    }
                }
            }
        }
    }
}
