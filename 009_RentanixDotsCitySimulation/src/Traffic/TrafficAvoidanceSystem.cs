/*
 * Detects two cars on different paths that each list the other as their obstacle, and breaks the
 * deadlock by sending one of them backward to a point behind it. The query and job skip cars
 * without a driver and cars that are changing lanes. A parallel job reads car data from the two
 * hash maps in the obstacle system's singleton, so scheduling waits on the obstacle and
 * lane-change systems' jobs. Reverse and cleanup requests are queued into the event queue from the
 * playback system's singleton. The job itself only changes each car's obstacle ignore type and its
 * avoidance state, which goes from Default to CyclicObstacleAvoidance and back to Default.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficSimulationGroup))]
    [UpdateAfter(typeof(TrafficChangeLaneSystem))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficAvoidanceSystem : ISystem
    {
        /// <summary>
        /// These handles are resolved each update to read the two systems' Dependency, because the
        /// job reads their hash maps with container safety checks turned off.
        /// </summary>
        private SystemHandle obstacleSystem;
        private SystemHandle changeLaneSystem;
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            obstacleSystem = state.WorldUnmanaged.GetExistingUnmanagedSystem<TrafficObstacleSystem>();
            changeLaneSystem = state.WorldUnmanaged.GetExistingUnmanagedSystem<TrafficChangeLaneSystem>();
            // Uses the same filters as the job's attributes, so the system stops updating when no
            // car could be processed.
            updateQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<HasDriverTag, TrafficAvoidanceComponent>()
                .WithNone<TrafficChangingLaneEventTag>()
                .Build(ref state);

            state.RequireForUpdate(updateQuery);
            // GetSingleton throws when the singleton is missing, so the system does not update
            // until the obstacle singleton exists.
            state.RequireForUpdate<TrafficObstacleSystem.Singleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var obstacleSystemState = state.WorldUnmanaged.ResolveSystemStateRef(obstacleSystem);
            var changeLaneSystemState = state.WorldUnmanaged.ResolveSystemStateRef(changeLaneSystem);

            // Safety checks are disabled on the hash maps, so this combined handle is what keeps
            // the job from reading them while the obstacle or lane-change jobs still write them.
            var combined = JobHandle.CombineDependencies(state.Dependency, obstacleSystemState.Dependency, changeLaneSystemState.Dependency);

            var obstacleSingleton = SystemAPI.GetSingleton<TrafficObstacleSystem.Singleton>();

            var job = new AvoidanceJob()
            {
                EventQueue = SystemAPI.GetSingleton<TrafficAvoidanceEventPlaybackSystem.Singleton>().EventQueue.AsParallelWriter(),
                TrafficCustomTargetDataLookup = SystemAPI.GetComponentLookup<TrafficCustomDestinationComponent>(true),
                TrafficAvoidanceConfigReference = SystemAPI.GetSingleton<TrafficAvoidanceConfigReference>(),
                CarHashMap = obstacleSingleton.CarHashMap,
                CarObstacleHashMap = obstacleSingleton.CarObstacleHashMap,
            };

            // Storing the handle in state.Dependency makes later systems in the world wait for
            // this job.
            state.Dependency = job.ScheduleParallel(combined);
        }

        [WithNone(typeof(TrafficChangingLaneEventTag))]
        [WithAll(typeof(HasDriverTag))]
        [BurstCompile]
        private partial struct AvoidanceJob : IJobEntity
        {
            /// <summary>
            /// Many worker threads enqueue into the same queue at once through the parallel writer.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public UnsafeQueue<TrafficAvoidanceEventPlaybackSystem.AvoidanceEventData>.ParallelWriter EventQueue;

            [ReadOnly]
            public ComponentLookup<TrafficCustomDestinationComponent> TrafficCustomTargetDataLookup;

            [ReadOnly]
            public TrafficAvoidanceConfigReference TrafficAvoidanceConfigReference;

            /// <summary>
            /// Maps each path index to the cars on that path; CheckBackwardAvailability scans one
            /// path's cars.
            /// </summary>
            [ReadOnly]
            [NativeDisableContainerSafetyRestriction]
            public NativeParallelMultiHashMap<int, CarHashData> CarHashMap;

            /// <summary>
            /// Maps each car entity to its own hash data, including its current obstacle, path
            /// index and distance to the path end.
            /// </summary>
            [ReadOnly]
            [NativeDisableContainerSafetyRestriction]
            public NativeParallelHashMap<Entity, CarHashData> CarObstacleHashMap;


            private void Execute(Entity entity, ref TrafficObstacleComponent trafficObstacleComponent, ref TrafficAvoidanceComponent trafficAvoidanceComponent)
            {
                var avoidanceState = trafficAvoidanceComponent.State;

                switch (avoidanceState)
                {
                    case AvoidanceState.Default:
                        {
                            // If either car is missing from the obstacle map, the car is left in
                            // Default until a later frame.
                            if (!CarObstacleHashMap.TryGetValue(entity, out var carHashData))
                            {
                                return;
                            }

                            if (!CarObstacleHashMap.TryGetValue(trafficObstacleComponent.ObstacleEntity, out var obstacleCarHashData))
                            {
                                return;
                            }

                            // A cyclic block means both cars point at each other across different
                            // paths, for example car A on path 3 blocked by B while B on path 7 is
                            // blocked by A, and the config allows resolving it.
                            if (carHashData.PathIndex != obstacleCarHashData.PathIndex
                                && obstacleCarHashData.ObstacleEntity == entity
                                && carHashData.ObstacleEntity == obstacleCarHashData.Entity
                                && TrafficAvoidanceConfigReference.Config.Value.ResolveCyclicObstacle)
                            {
                                // Every car in the cycle runs this same code, so each one decides
                                // only about itself. With the obstacle 2 from its end and this car
                                // 5 from its end, nearest is true and this car backs up if there
                                // is room behind it.
                                var nearest = (obstacleCarHashData.DistanceToEnd < carHashData.DistanceToEnd);

                                var executeCustomReverse = false;
                                var continuationTrafficAvailable = CheckBackwardAvailability(carHashData.PathIndex, carHashData, out var continuationTrafficDestination);

                                if (nearest)
                                {
                                    executeCustomReverse = continuationTrafficAvailable;
                                }
                                else
                                {
                                    // When this car is the nearer one to its end, it reverses only
                                    // if it has room and the obstacle has none. If both have room,
                                    // the obstacle's own pass finds it is the farther car and
                                    // backs up itself. With equal distances, both cars take this
                                    // branch, so neither reverses if both have room.
                                    var obstacleTrafficAvailable = CheckBackwardAvailability(obstacleCarHashData.PathIndex, obstacleCarHashData, out var obstacleTrafficDestination);

                                    if (continuationTrafficAvailable && !obstacleTrafficAvailable)
                                    {
                                        executeCustomReverse = true;
                                    }
                                }

                                if (executeCustomReverse)
                                {
                                    // IgnoreType stays Avoidance until the CyclicObstacleAvoidance
                                    // branch sets it back to None.
                                    trafficObstacleComponent.IgnoreType = IgnoreType.Avoidance;

                                    // Requests a custom reverse move toward the point found by
                                    // CheckBackwardAvailability, measured at the car's backward
                                    // bounds point, that counts as reached within the configured
                                    // achieve distance.
                                    EventQueue.Enqueue(new TrafficAvoidanceEventPlaybackSystem.AvoidanceEventData()
                                    {
                                        Entity = entity,
                                        Destination = continuationTrafficDestination,
                                        CustomProcess = true,
                                        VehicleBoundsPoint = VehicleBoundsPoint.BackwardPoint,
                                        ReverseMovement = true,
                                        AchieveDistance = TrafficAvoidanceConfigReference.Config.Value.CustomAchieveDistance,
                                    });

                                    trafficAvoidanceComponent.State = AvoidanceState.CyclicObstacleAvoidance;
                                }
                            }

                            break;
                        }
                    case AvoidanceState.CyclicObstacleAvoidance:
                        {
                            // The manoeuvre ends when the car no longer has an obstacle, or when
                            // its custom destination component reports Passed.
                            var obstacleEntityRemoved = trafficObstacleComponent.ObstacleEntity == Entity.Null;

                            var hasCustomDestinationComponent = TrafficCustomTargetDataLookup.HasComponent(entity);

                            if (hasCustomDestinationComponent)
                            {
                                var trafficCustomDestinationComponent = TrafficCustomTargetDataLookup[entity];

                                if (!obstacleEntityRemoved)
                                {
                                    obstacleEntityRemoved = trafficCustomDestinationComponent.Passed;
                                }
                            }

                            if (obstacleEntityRemoved)
                            {
                                // The remove request is queued only when the custom destination
                                // component is present, so cars without it just reset their state.
                                if (hasCustomDestinationComponent)
                                {
                                    EventQueue.Enqueue(new TrafficAvoidanceEventPlaybackSystem.AvoidanceEventData()
                                    {
                                        Entity = entity,
                                        EventType = TrafficAvoidanceEventPlaybackSystem.EventType.RemoveComponent,
                                    });
                                }

                                trafficObstacleComponent.IgnoreType = IgnoreType.None;
                                trafficAvoidanceComponent.State = AvoidanceState.Default;
                            }

                            break;
                        }
                    default:
                        break;
                }
            }

            /// <summary>
            /// Returns true when no car behind on the given path lies between the source car and
            /// its reverse target. An empty path also returns true. The target is always written to
            /// destination, even when the method returns false.
            /// </summary>
            private bool CheckBackwardAvailability(int pathIndex, CarHashData sourceCarHashData, out float3 destination)
            {
                // For example, with BackwardPoint (0,0,-2), Forward (0,0,1) and Bounds.Size.x 2,
                // the target is (0,0,-4).
                destination = sourceCarHashData.BackwardPoint - sourceCarHashData.Forward * sourceCarHashData.Bounds.Size.x;

                if (CarHashMap.TryGetFirstValue(pathIndex, out var overlappedCarData, out var iterator))
                {
                    do
                    {
                        if (sourceCarHashData.Entity != overlappedCarData.Entity)
                        {
                            // A car with a smaller distance to the end is ahead of the source, so
                            // reversing cannot reach it.
                            if (overlappedCarData.DistanceToEnd < sourceCarHashData.DistanceToEnd)
                            {
                                continue;
                            }

                            var overlappedVehicleForward = math.normalize(destination - overlappedCarData.ForwardPoint);
                            var sourceVehicleForward = math.normalize(sourceCarHashData.Position - overlappedCarData.ForwardPoint);

                            // A negative dot means the target and the source car lie on opposite
                            // sides of the other car's forward point, so backing up would drive
                            // into that car.
                            if (math.dot(overlappedVehicleForward, sourceVehicleForward) < 0)
                            {
                                return false;
                            }
                        }
                    }
                    while (CarHashMap.TryGetNextValue(out overlappedCarData, ref iterator));
                }

                return true;
            }
        }
    }
}
