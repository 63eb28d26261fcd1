/*
 * For each driven traffic car that is changing lanes, picks the obstacle it should react to. While
 * the car is still farther than 1.3 times its bounds' z extent from the lane-change point, it
 * checks the target path in two passes. If that finds an obstacle, the obstacle is recorded unless
 * that car already names this car as its own obstacle, and the job returns. Otherwise it scans
 * other lane-changing cars aiming near the same point and may yield to one. Both read-only maps
 * are keyed by global path index.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Obstacle
{
    [WithAll(typeof(TrafficTag), typeof(HasDriverTag), typeof(TrafficChangingLaneEventTag))]
    [BurstCompile]
    public partial struct ChangeLaneObstacleCalcJob : IJobEntity
    {
        [ReadOnly]
        public NativeParallelMultiHashMap<int, CarHashData> CarHashMap;
        [ReadOnly]
        public NativeParallelMultiHashMap<int, CarChangeLaneEntityComponent> CarHashMapChangeLane;
        [ReadOnly]
        public TrafficObstacleConfigReference TrafficObstacleConfigReference;

        void Execute(Entity currentEntity, ref TrafficObstacleComponent carObstacleComponent, ref TrafficDestinationComponent destinationComponent, in TrafficPathComponent trafficPathComponent, in LocalTransform transform, in TrafficChangeLaneComponent trafficChangeLaneComponent, in BoundsComponent boundsComponent)
        {
            // Reset first, so any branch below that sets nothing leaves the default value.
            carObstacleComponent = TrafficObstacleComponent.GetDefault();
            ref var obstacleConfig = ref TrafficObstacleConfigReference.Config;

            int sourcePathIndex = trafficChangeLaneComponent.TargetPathGlobalIndex;
            int destinationPathIndex = trafficChangeLaneComponent.TargetPathGlobalIndex;

            var currentPos = transform.Position.Flat();
            var distance = destinationComponent.DistanceToEndOfPath;

            var currentDistanceToChangeLanePoint = math.distance(currentPos, trafficChangeLaneComponent.Destination);

            // Example: with Extents.z = 2 the threshold is 2.6; at 2.0 from the point the path
            // checks are skipped and only the lane-change scan runs.
            if (currentDistanceToChangeLanePoint > boundsComponent.Extents.z * 1.3f)
            {
                // Stays -1 unless the car is within CloseDistanceToChangeLanePoint, where the
                // configured change-lane obstacle distance is passed instead.
                float reqiredMinDistance = -1f;

                if (currentDistanceToChangeLanePoint < obstacleConfig.Value.CloseDistanceToChangeLanePoint)
                {
                    reqiredMinDistance = obstacleConfig.Value.MaxDistanceToObstacleChangeLane;
                }

                var approachData = ApproachData.GetDefault();

                var obstacleResult = TrafficObstacleUtils.CheckPathForObstacle(CarHashMap, obstacleConfig, currentEntity,
                    destinationPathIndex, currentPos, transform.Forward(), false, ref approachData, distance, reqiredMinDistance, false, true, true, 1, false);

                // The second pass runs only when the first found nothing, and it differs in two
                // boolean flags. approachData is shared by ref, so the second pass sees what the
                // first left in it.
                if (!obstacleResult.HasObstacle)
                {
                    obstacleResult = TrafficObstacleUtils.CheckPathForObstacle(CarHashMap, obstacleConfig, currentEntity,
                    destinationPathIndex, currentPos, transform.Forward(), false, ref approachData, distance, reqiredMinDistance, true, true, false, 1, false);
                }

                // Approach data is copied even when no obstacle was found.
                carObstacleComponent.ApproachType = approachData.ApproachType;
                carObstacleComponent.ApproachSpeed = approachData.Speed;

                if (obstacleResult.HasObstacle)
                {
                    bool hasExit = false;

                    // Searches the path's cars for the obstacle car itself. hasExit becomes true
                    // only if that car names this car as its obstacle, so a pair that names each
                    // other is not recorded on this car's side.
                    if (CarHashMap.TryGetFirstValue(sourcePathIndex, out var hashData, out var pathIterator))
                    {
                        do
                        {
                            if (hashData.Entity == currentEntity)
                                continue;

                            if (hashData.Entity != obstacleResult.ObstacleEntity)
                                continue;

                            // The obstacle car was found but points elsewhere, so the search stops
                            // with hasExit false.
                            if (hashData.ObstacleEntity != currentEntity)
                                break;

                            hasExit = true;
                            break;
                        } while (CarHashMap.TryGetNextValue(out hashData, ref pathIterator));
                    }

                    if (!hasExit)
                    {
                        carObstacleComponent.ObstacleEntity = obstacleResult.ObstacleEntity;
                        carObstacleComponent.ObstacleType = obstacleResult.ObstacleType;
                    }

                    // Returns whether or not the obstacle was recorded, so the lane-change scan
                    // below is skipped.
                    return;
                }
            }

            // Reached when the car is close to the change point or no path obstacle was found.
            if (CarHashMapChangeLane.TryGetFirstValue(sourcePathIndex, out var hashDataChangeLane, out var changeLanePathIterator))
            {
                do
                {
                    if (hashDataChangeLane.Entity == currentEntity)
                        continue;

                    // Only cars whose lane-change destinations lie within
                    // MaxDistanceToObstacleChangeLane of this one are considered.
                    if (math.distance(trafficChangeLaneComponent.Destination, hashDataChangeLane.Destination) < obstacleConfig.Value.MaxDistanceToObstacleChangeLane)
                    {
                        bool hasDistance = destinationComponent.DistanceToEndOfPath > hashDataChangeLane.DistanceToEnd;
                        bool isSamePath = trafficPathComponent.CurrentGlobalPathIndex == hashDataChangeLane.SourcePathIndex;
                        bool currentPathGreatThanOtherCarPath = trafficPathComponent.CurrentGlobalPathIndex > hashDataChangeLane.SourcePathIndex;
                        bool hasObstacle = hashDataChangeLane.ObstacleEntity != Entity.Null;

                        // Yields when the other car comes from a higher path index and has no
                        // obstacle itself, or comes from the same path with less distance left.
                        // Example: both cars are on path 3, this one has 20 left and the other has
                        // 12, so this car yields. The first match wins because of the break.
                        if ((!currentPathGreatThanOtherCarPath && !isSamePath && !hasObstacle) || (hasDistance && isSamePath))
                        {
                            carObstacleComponent.ObstacleEntity = hashDataChangeLane.Entity;
                            carObstacleComponent.ObstacleType = ObstacleType.FewChangeLaneCars;
                            break;
                        }
                    }
                } while (CarHashMapChangeLane.TryGetNextValue(out hashDataChangeLane, ref changeLanePathIterator));
            }
        }
    }
}
