/*
 * Runs the lane-change job once per update on the main thread, after the obstacle system.
 * TrafficChangingLaneEventTag holds each driving car's state. With the tag off, the car is tested
 * for a change; if one is found, its path, destination and change component are aimed at the
 * change point and the tag is switched on. With the tag on, the car is left alone until
 * ReachedTarget is set elsewhere; it is then moved onto the target path and the tag is switched
 * off. The car hash map, path graph, node resolver and both configs all come from singletons.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The lane-change decision: a car whose obstacle is a slower car ahead on its own path, far
    /// enough from the path end, heads for the change point ChangeLaneDistance ahead on the first
    /// parallel lane that has no car too near it (TrafficChangingLaneEventTag on; while it is on,
    /// the car yields to cars on that lane through ChangeLaneObstacleCalcJob). Once the change
    /// point is near (TrafficChangeLaneTargetSystem), the car drives on the new lane through the
    /// change point, chooses its next path anew, and the change is complete.
    /// </summary>
    [UpdateInGroup(typeof(TrafficSimulationGroup))]
    [UpdateAfter(typeof(TrafficObstacleSystem))]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficChangeLaneSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<TrafficObstacleSystem.Singleton>();
            state.RequireForUpdate<TrafficChangeLaneConfigReference>();
            state.RequireForUpdate<TrafficNodeResolverSystem.RuntimePathDataRef>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Run executes the job right away on the main thread instead of scheduling it.
            new ChangeLaneJob
            {
                CarHashMap = SystemAPI.GetSingleton<TrafficObstacleSystem.Singleton>().CarHashMap,
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                Resolver = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(),
                ChangeLaneConfig = SystemAPI.GetSingleton<TrafficChangeLaneConfigReference>(),
                ObstacleConfig = SystemAPI.GetSingleton<TrafficObstacleConfigReference>(),
                SpeedLookup = SystemAPI.GetComponentLookup<SpeedComponent>(true),
                PathLookup = SystemAPI.GetComponentLookup<TrafficPathComponent>(true),
            }.Run();
        }

        [WithAll(typeof(TrafficTag), typeof(HasDriverTag), typeof(AliveTag), typeof(TrafficDefaultTag))]
        [WithPresent(typeof(TrafficChangingLaneEventTag))]
        [WithNone(typeof(PooledEventTag))]
        [WithDisabled(typeof(TrafficIdleTag))]
        [BurstCompile]
        private partial struct ChangeLaneJob : IJobEntity
        {
            /// <summary>
            /// Read only: candidate lanes are checked against this map, which the job never
            /// changes.
            /// </summary>
            [ReadOnly] public NativeParallelMultiHashMap<int, CarHashData> CarHashMap;
            [ReadOnly] public PathGraphSystem.Singleton Graph;
            [ReadOnly] public TrafficNodeResolverSystem.RuntimePathDataRef Resolver;
            [ReadOnly] public TrafficChangeLaneConfigReference ChangeLaneConfig;
            [ReadOnly] public TrafficObstacleConfigReference ObstacleConfig;
            [ReadOnly] public ComponentLookup<SpeedComponent> SpeedLookup;
            [ReadOnly] public ComponentLookup<TrafficPathComponent> PathLookup;

            private void Execute(
                Entity entity,
                ref TrafficChangeLaneComponent changeLane,
                ref TrafficPathComponent path,
                ref TrafficDestinationComponent destination,
                ref SpeedComponent speed,
                EnabledRefRW<TrafficChangingLaneEventTag> changingRW,
                in TrafficObstacleComponent obstacle,
                in LocalTransform transform)
            {
                // A change in progress ignores obstacles; only ReachedTarget, which is set outside
                // this job, moves it forward.
                if (changingRW.ValueRO)
                {
                    if (changeLane.ReachedTarget)
                    {
                        Complete(ref changeLane, ref path, ref destination, ref speed, changingRW);
                    }

                    return;
                }

                ref var config = ref ChangeLaneConfig.Config.Value;

                // A change is tried only when all of these hold: the obstacle has a speed, it is
                // slower than the car's current limit, it is on the same path, and enough path is
                // left. With MinChangeLaneOffset 10 and ChangeLaneDistance 15, the car needs at
                // least 25 m to the path end.
                if (!SpeedLookup.TryGetComponent(obstacle.ObstacleEntity, out var obstacleSpeed) || obstacleSpeed.Value >= speed.CurrentLimit
                    || PathLookup[obstacle.ObstacleEntity].CurrentGlobalPathIndex != path.CurrentGlobalPathIndex
                    || destination.DistanceToEndOfPath < config.MinChangeLaneOffset + config.ChangeLaneDistance)
                {
                    return;
                }

                // Lanes are tried in the order the graph returns them, and the first free one
                // wins. If none is free, nothing changes and the test repeats on the next update.
                var parallel = Graph.GetParallelPaths(path.CurrentGlobalPathIndex, false);

                for (int i = 0; i < parallel.Length; i++)
                {
                    var target = parallel[i];
                    var approach = ApproachData.GetDefault();
                    // Looks for cars on the candidate path around the car's position and heading,
                    // within MaxDistanceToObstacleChangeLane.
                    var blocked = TrafficObstacleUtils.CheckPathForObstacle(CarHashMap, ObstacleConfig.Config, entity, target, transform.Position, transform.Forward(), false,
                        ref approach, destination.DistanceToEndOfPath, ObstacleConfig.Config.Value.MaxDistanceToObstacleChangeLane, true, true, true, 1, false);

                    // Candidates whose path data has a negative PathIndex are skipped, as well as
                    // blocked ones.
                    if (Graph.GetPathData(target).PathIndex < 0 || blocked.HasObstacle)
                    {
                        continue;
                    }

                    var point = Graph.GetPositionOnRoad(target, transform.Position, config.ChangeLaneDistance, out _);
                    // ReachedTarget and Complete are reset so that a previous change leaves
                    // nothing behind.
                    changeLane.TargetPathGlobalIndex = target;
                    changeLane.Destination = point;
                    changeLane.ReachedTarget = false;
                    changeLane.Complete = false;
                    destination.Destination = point;
                    // The current waypoint becomes the start of the segment, so the car steers
                    // from it toward the change point.
                    path.PreviousDestination = path.DestinationWayPoint;
                    path.DestinationWayPoint = point;
                    changingRW.ValueRW = true;
                    return;
                }
            }

            private void Complete(ref TrafficChangeLaneComponent changeLane, ref TrafficPathComponent path, ref TrafficDestinationComponent destination, ref SpeedComponent speed, EnabledRefRW<TrafficChangingLaneEventTag> changingRW)
            {
                var target = changeLane.TargetPathGlobalIndex;
                // Only nodeIndex is used: it gives the node on the target path nearest the change
                // point, whose direction and speed limit the car takes over.
                Graph.GetClosestPoint(target, changeLane.Destination, out var nodeIndex);
                var node = Graph.GetPathNodeData(target, nodeIndex);

                // On to the change point, then along the new lane from the route node after it.
                path.CurrentGlobalPathIndex = target;
                // For example, closest node 4 gives LocalPathNodeIndex 3, while the waypoint stays
                // at the change point.
                path.LocalPathNodeIndex = nodeIndex - 1;
                path.DestinationWayPoint = changeLane.Destination;
                path.PathDirection = node.ForwardNodeDirectionType;
                speed.LaneLimit = node.SpeedLimit;
                // The source and connected nodes now come from the target path, and the next path
                // is cleared (-1, Entity.Null) so it is chosen again.
                destination.CurrentNode = Resolver.TryToGetSourceNode(target);
                destination.DestinationNode = Resolver.TryToGetConnectedNode(target);
                destination.NextGlobalPathIndex = -1;
                destination.NextDestinationNode = Entity.Null;
                changeLane.ReachedTarget = false;
                // Complete stays true until the next change resets it.
                changeLane.Complete = true;
                changingRW.ValueRW = false;
            }
        }
    }
}
