using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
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
    /// point is near (TrafficChangeLaneTargetSystem), TrafficChangeLaneReachSystem puts the car on
    /// the new lane through the change point, it chooses its next path anew, and the change is
    /// complete.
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
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            new ChangeLaneJob
            {
                CarHashMap = SystemAPI.GetSingleton<TrafficObstacleSystem.Singleton>().CarHashMap,
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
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
            [ReadOnly] public NativeParallelMultiHashMap<int, CarHashData> CarHashMap;
            [ReadOnly] public PathGraphSystem.Singleton Graph;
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
                if (changingRW.ValueRO)
                {
                    return;
                }

                ref var config = ref ChangeLaneConfig.Config.Value;

                if (!SpeedLookup.TryGetComponent(obstacle.ObstacleEntity, out var obstacleSpeed) || obstacleSpeed.Value >= speed.CurrentLimit
                    || PathLookup[obstacle.ObstacleEntity].CurrentGlobalPathIndex != path.CurrentGlobalPathIndex
                    || destination.DistanceToEndOfPath < config.MinChangeLaneOffset + config.ChangeLaneDistance)
                {
                    return;
                }

                var parallel = Graph.GetParallelPaths(path.CurrentGlobalPathIndex, false);

                for (int i = 0; i < parallel.Length; i++)
                {
                    var target = parallel[i];
                    var approach = ApproachData.GetDefault();
                    var blocked = TrafficObstacleUtils.CheckPathForObstacle(CarHashMap, ObstacleConfig.Config, entity, target, transform.Position, transform.Forward(), false,
                        ref approach, destination.DistanceToEndOfPath, ObstacleConfig.Config.Value.MaxDistanceToObstacleChangeLane, true, true, true, 1, false);

                    if (Graph.GetPathData(target).PathIndex < 0 || blocked.HasObstacle)
                    {
                        continue;
                    }

                    var point = Graph.GetPositionOnRoad(target, transform.Position, config.ChangeLaneDistance, out _);
                    changeLane.TargetPathGlobalIndex = target;
                    changeLane.Destination = point;
                    changeLane.ReachedTarget = false;
                    changeLane.Complete = false;
                    destination.Destination = point;
                    path.PreviousDestination = path.DestinationWayPoint;
                    path.DestinationWayPoint = point;
                    changingRW.ValueRW = true;
                    return;
                }
            }
        }
    }
}
