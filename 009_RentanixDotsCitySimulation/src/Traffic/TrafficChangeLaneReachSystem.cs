/*
 * Finishes lane changes for traffic vehicles whose changing-lane tag is enabled, once they reach
 * the lane they are moving into. OnCreate builds the vehicle query and update requirements, and
 * OnUpdate reads the path blob, path graph and lane-change config singletons plus the elapsed time
 * into AchieveTargetLaneJob. The job checks whether the current path's nearest endpoint lies at
 * the target path's next waypoint and the vehicle faces along it. If so, it advances the
 * destination and either keeps the overtaking state going or ends the event and clears the
 * lane-change state.
 */
using Rentanix.DotsCity.Constans;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct TrafficChangeLaneReachSystem : ISystem
    {
        /// <summary>
        /// Vehicles of either traffic tag that have both the changing-lane tag and
        /// TrafficChangeLaneComponent.
        /// </summary>
        private EntityQuery trafficGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            trafficGroup = SystemAPI.QueryBuilder().WithAny<TrafficDefaultTag, TrafficPlayerControlTag>()
                                     .WithAll<TrafficChangingLaneEventTag, TrafficChangeLaneComponent>().Build();

            // With no matching vehicle the system skips its update, so the job is never scheduled
            // for an empty world.
            state.RequireForUpdate(trafficGroup);
            state.RequireForUpdate<TrafficNodeResolverSystem.RuntimePathDataRef>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var achieveTargetLaneJob = new AchieveTargetLaneJob()
            {
                RuntimePathDataRef = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(),
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                TrafficChangeLaneConfigReference = SystemAPI.GetSingleton<TrafficChangeLaneConfigReference>(),
                CurrentTime = (float)state.WorldUnmanaged.Time.ElapsedTime
            };

            // Runs on one worker thread, chained after the previous dependency.
            state.Dependency = achieveTargetLaneJob.Schedule(state.Dependency);
        }

        [WithAny(typeof(TrafficDefaultTag), typeof(TrafficPlayerControlTag))]
        [WithAll(typeof(TrafficChangingLaneEventTag))]
        [BurstCompile]
        public partial struct AchieveTargetLaneJob : IJobEntity
        {
            [ReadOnly]
            public TrafficNodeResolverSystem.RuntimePathDataRef RuntimePathDataRef;

            [ReadOnly]
            public PathGraphSystem.Singleton Graph;

            [ReadOnly]
            public TrafficChangeLaneConfigReference TrafficChangeLaneConfigReference;

            /// <summary>
            /// Elapsed world time cast to float; it is only used as the start of the shadow timing
            /// window.
            /// </summary>
            [ReadOnly]
            public float CurrentTime;

            public void Execute(ref TrafficDestinationComponent trafficDestinationComponent, ref TrafficPathComponent trafficPathComponent,
                                ref TrafficChangeLaneComponent trafficChangeLaneComponent, ref TrafficTargetDirectionComponent trafficTargetDirectionComponent,
                                ref SpeedComponent speedComponent, EnabledRefRW<TrafficChangingLaneEventTag> trafficChangingLaneEventTagRW)
            {
                ref var runtimePathData = ref RuntimePathDataRef.BlobAssetReference.Value;
                // Length of the shadow window, read from the config's EndTimingPoint.
                var laneSwitchTime = TrafficChangeLaneConfigReference.MyConfig.Value.EndTimingPoint;

                ref var spawnPointData = ref runtimePathData.PathData[trafficPathComponent.CurrentPath];
                ref var targetSpawnPoint = ref runtimePathData.PathData[trafficPathComponent.TargetPath];
                // Compared against a squared distance, so the real reach radius is about 0.22
                // units.
                var laneSwitchDistance = 0.05f;

                var normal = targetSpawnPoint.WayPoints[trafficPathComponent.NextPoint].Normal;
                var junction = targetSpawnPoint.WayPoints[trafficPathComponent.NextPoint].Junction;
                var destinationPoint = targetSpawnPoint.WayPoints[trafficPathComponent.NextPoint].Position;
                var destination = destinationPoint;

                // Picks whichever of the current path's Position and SecondaryPosition lies closer
                // to the target waypoint.
                var dist = math.distance(spawnPointData.Position, destinationPoint) < math.distance(spawnPointData.SecondaryPosition, destinationPoint)
                    ? spawnPointData.Position : spawnPointData.SecondaryPosition;

                var sqrCurrentDistance = math.distancesq(dist, destination);

                // The lane counts as joined only when the target direction and the waypoint normal
                // have a dot product above 0.95.
                var sameDir = math.dot(trafficTargetDirectionComponent.Direction, normal) > 0.95f;

                if (sqrCurrentDistance <= laneSwitchDistance && sameDir)
                {
                    DestinationHelper.SetNextPoint(ref trafficDestinationComponent, ref trafficPathComponent, ref trafficTargetDirectionComponent,
                        Graph, ref RuntimePathDataRef, walkCounter: out _);

                    // The shadow is set up only while IsEndOvertakingTime is true, and the flag is
                    // cleared right after. For example, CurrentTime 10 and EndTimingPoint 0.5 give
                    // a window from 10 to 10.5.
                    if (trafficChangeLaneComponent.IsEndOvertakingTime)
                    {
                        trafficPathComponent.ShadowPosition = destination;
                        trafficPathComponent.ShadowStartTime = CurrentTime;
                        trafficPathComponent.ShadowEndTime = trafficPathComponent.ShadowStartTime + laneSwitchTime;
                    }

                    trafficChangeLaneComponent.IsEndOvertakingTime = false;

                    if (trafficDestinationComponent.IgnorePlayer)
                    {
                        // The tag stays enabled here, so the vehicle is processed again on later
                        // updates.
                        trafficPathComponent.IsOvertaking = true;
                    }
                    else if (!trafficPathComponent.IsOvertaking)
                    {
                        // Turning the tag off takes the vehicle out of this job's query and ends
                        // the event.
                        trafficChangingLaneEventTagRW.ValueRW = false;
                        trafficChangeLaneComponent.Complete = true;

                        if (trafficChangeLaneComponent.UseJunction && junction)
                        {
                            trafficDestinationComponent.IsJunction = true;
                        }

                        // Only a positive override is reset to -1; zero or negative values are
                        // left as they are.
                        if (speedComponent.OverridenSpeed > 0)
                        {
                            speedComponent.OverridenSpeed = -1;
                        }

                        RoadHelper.ResetTrafficVehicleEventParameters(ref trafficChangeLaneComponent, ref trafficDestinationComponent);
                    }
                }
                else if (speedComponent.DesiredSpeed != speedComponent.MinSpeed)
                {
                    speedComponent.OverridenSpeed = -1;
                }
            }
        }
    }
}
