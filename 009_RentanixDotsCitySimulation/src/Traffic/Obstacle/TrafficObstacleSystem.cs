using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic.Obstacle
{
    /// <summary>
    /// Hashes the vehicles by the global path they drive on (the Singleton sits on the system
    /// entity) and gives each driven car its obstacle: the nearest car ahead on its path or at
    /// the start of its next path closer than the kept distance plus its braking distance, or the
    /// light of the lane node ending its path while that light says stop and the car can still
    /// stop before it; the light's state is kept in TrafficLightDataComponent. A car without a next path approaches the path end (ApproachType.NoNextNode)
    /// at the speed it can brake from there at the braking rate, and at least NoNextNodeMinSpeed.
    /// A car changing lane gets its obstacle from ChangeLaneObstacleCalcJob instead: a car on the
    /// target lane near it, or another car changing to near its change point (hashed by the
    /// target path in CarHashMapChangeLane). A car on another path that crosses the car's way is its
    /// obstacle too: when its body is in the way ahead (Intersect_2_TargetCarCloseToIntersectPoint),
    /// or when, moving, it is nearer the crossing of their ways (Intersect_3_OtherHasPriority; the
    /// lower entity index goes first when they are as near). Two cars whose bodies are in each
    /// other's way name each other, which the avoidance resolves.
    /// </summary>
    [UpdateInGroup(typeof(TrafficSimulationGroup))]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficObstacleSystem : ISystem
    {
        public struct Singleton : IComponentData
        {
            public NativeParallelMultiHashMap<int, CarHashData> CarHashMap;
            public NativeParallelHashMap<Entity, CarHashData> CarObstacleHashMap;
        }

        private const float NoNextNodeMinSpeed = 1f;

        /// <summary>Cars heading along the car's way or against it more than this (the cosine) are on its lane, beside it or oncoming, not across it.</summary>
        private const float CrossingDot = 0.7f;

        private NativeParallelMultiHashMap<int, CarHashData> carHashMap;
        private NativeParallelHashMap<Entity, CarHashData> carObstacleHashMap;
        private NativeParallelMultiHashMap<int, CarChangeLaneEntityComponent> carHashMapChangeLane;

        public void OnCreate(ref SystemState state)
        {
            carHashMap = new NativeParallelMultiHashMap<int, CarHashData>(256, Allocator.Persistent);
            carHashMapChangeLane = new NativeParallelMultiHashMap<int, CarChangeLaneEntityComponent>(64, Allocator.Persistent);
            carObstacleHashMap = new NativeParallelHashMap<Entity, CarHashData>(256, Allocator.Persistent);
            state.EntityManager.AddComponentData(state.SystemHandle, new Singleton { CarHashMap = carHashMap, CarObstacleHashMap = carObstacleHashMap });
            state.RequireForUpdate<PathGraphSystem.Singleton>();
            state.RequireForUpdate<TrafficObstacleConfigReference>();
            state.RequireForUpdate<TrafficSettingsConfigBlobReference>();
        }

        public void OnDestroy(ref SystemState state)
        {
            carHashMap.Dispose();
            carHashMapChangeLane.Dispose();
            carObstacleHashMap.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            carHashMap.Clear();
            carHashMapChangeLane.Clear();
            carObstacleHashMap.Clear();

            foreach (var (path, destination, transform, speed, obstacle, bounds, entity) in SystemAPI.Query<RefRO<TrafficPathComponent>, RefRO<TrafficDestinationComponent>, RefRO<LocalTransform>, RefRO<SpeedComponent>, RefRO<TrafficObstacleComponent>, RefRO<BoundsComponent>>().WithAll<TrafficTag, AliveTag>().WithNone<PooledEventTag>().WithEntityAccess())
            {
                var forward = transform.ValueRO.Forward();
                var carHashData = new CarHashData
                {
                    Entity = entity,
                    PathIndex = path.ValueRO.CurrentGlobalPathIndex,
                    Position = transform.ValueRO.Position,
                    Forward = forward,
                    Speed = speed.ValueRO.Value,
                    DistanceToEnd = destination.ValueRO.DistanceToEndOfPath,
                    ObstacleEntity = obstacle.ValueRO.ObstacleEntity,
                    Bounds = bounds.ValueRO,
                    ForwardPoint = bounds.ValueRO.ForwardPoint(transform.ValueRO.Position, forward),
                    BackwardPoint = bounds.ValueRO.BackwardPoint(transform.ValueRO.Position, forward),
                };
                carHashMap.Add(path.ValueRO.CurrentGlobalPathIndex, carHashData);
                carObstacleHashMap[entity] = carHashData;
            }

            foreach (var (changeLane, path, destination, obstacle, entity) in SystemAPI.Query<RefRO<TrafficChangeLaneComponent>, RefRO<TrafficPathComponent>, RefRO<TrafficDestinationComponent>, RefRO<TrafficObstacleComponent>>().WithAll<TrafficTag, AliveTag, TrafficChangingLaneEventTag>().WithNone<PooledEventTag>().WithEntityAccess())
            {
                carHashMapChangeLane.Add(changeLane.ValueRO.TargetPathGlobalIndex, new CarChangeLaneEntityComponent
                {
                    Entity = entity,
                    Destination = changeLane.ValueRO.Destination,
                    DistanceToEnd = destination.ValueRO.DistanceToEndOfPath,
                    SourcePathIndex = path.ValueRO.CurrentGlobalPathIndex,
                    ObstacleEntity = obstacle.ValueRO.ObstacleEntity,
                });
            }

            new ObstacleJob
            {
                CarHashMap = carHashMap,
                CarObstacleHashMap = carObstacleHashMap,
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                MaxDistanceToObstacle = SystemAPI.GetSingleton<TrafficObstacleConfigReference>().Config.Value.MaxDistanceToObstacle,
                BrakingRate = SystemAPI.GetSingleton<TrafficSettingsConfigBlobReference>().Reference.Value.BrakingRate,
                TrafficNodeLookup = SystemAPI.GetComponentLookup<TrafficNodeComponent>(true),
                LightHandlerLookup = SystemAPI.GetComponentLookup<LightHandlerComponent>(true),
            }.Run();

            new ChangeLaneObstacleCalcJob
            {
                CarHashMap = carHashMap,
                CarHashMapChangeLane = carHashMapChangeLane,
                TrafficObstacleConfigReference = SystemAPI.GetSingleton<TrafficObstacleConfigReference>(),
            }.Run();
        }

        [WithAll(typeof(TrafficTag), typeof(HasDriverTag), typeof(AliveTag))]
        [WithNone(typeof(TrafficChangingLaneEventTag), typeof(PooledEventTag))]
        [BurstCompile]
        private partial struct ObstacleJob : IJobEntity
        {
            [ReadOnly] public NativeParallelMultiHashMap<int, CarHashData> CarHashMap;
            [ReadOnly] public NativeParallelHashMap<Entity, CarHashData> CarObstacleHashMap;
            [ReadOnly] public PathGraphSystem.Singleton Graph;
            [ReadOnly] public ComponentLookup<TrafficNodeComponent> TrafficNodeLookup;
            [ReadOnly] public ComponentLookup<LightHandlerComponent> LightHandlerLookup;
            public float MaxDistanceToObstacle;
            public float BrakingRate;

            private void Execute(
                Entity entity,
                ref TrafficObstacleComponent obstacle,
                ref TrafficApproachDataComponent approach,
                ref TrafficLightDataComponent lightData,
                in TrafficPathComponent path,
                in TrafficDestinationComponent destination,
                in SpeedComponent speed,
                in TrafficSettingsComponent settings)
            {
                var brakingDistance = speed.Value * speed.Value / (2 * settings.BrakePower);
                var checkDistance = MaxDistanceToObstacle + brakingDistance;
                var ownDistance = destination.DistanceToEndOfPath;
                var obstacleEntity = Entity.Null;
                var nearest = checkDistance;

                // Cars ahead on the same path are nearer its end; a car ignoring obstacles drives through them.
                if (obstacle.IgnoreType != IgnoreType.Obstacle)
                {
                    FindNearest(path.CurrentGlobalPathIndex, entity, ownDistance, ref nearest, ref obstacleEntity);
                }

                if (obstacle.IgnoreType != IgnoreType.Obstacle && destination.NextGlobalPathIndex >= 0 && ownDistance < checkDistance)
                {
                    var nextLength = Graph.GetPathData(destination.NextGlobalPathIndex).PathLength;
                    FindNearest(destination.NextGlobalPathIndex, entity, ownDistance + nextLength, ref nearest, ref obstacleEntity);
                }

                var obstacleType = obstacleEntity != Entity.Null ? ObstacleType.DefaultPath : ObstacleType.Undefined;

                if (obstacle.IgnoreType != IgnoreType.Obstacle && CarObstacleHashMap.TryGetValue(entity, out var self))
                {
                    // A car driving forward looks toward its waypoint (a custom point: the way round an obstacle).
                    var toWaypoint = (path.DestinationWayPoint - self.Position) * new float3(1, 0, 1);
                    self.Forward = path.PathDirection != PathForwardType.Backward && math.lengthsq(toWaypoint) > 0.01f ? math.normalize(toWaypoint) : self.Forward;

                    for (int crossingPath = 0; crossingPath < Graph.allPaths.Length; crossingPath++)
                    {
                        if (crossingPath != path.CurrentGlobalPathIndex && crossingPath != destination.NextGlobalPathIndex)
                        {
                            FindCrossing(crossingPath, in self, checkDistance, ref nearest, ref obstacleEntity, ref obstacleType);
                        }
                    }
                }

                lightData.LightStateOfTargetNode = LightState.None;

                if (TrafficNodeLookup.TryGetComponent(destination.DestinationNode, out var node) && LightHandlerLookup.TryGetComponent(node.LightEntity, out var light))
                {
                    lightData.LightStateOfTargetNode = light.State;
                }

                if (obstacleEntity == Entity.Null && LightHandlerLookup.TryGetComponent(node.LightEntity, out light))
                {
                    var stop = light.State == LightState.Red || light.State == LightState.RedYellow
                        || (light.State == LightState.Warning && ownDistance > brakingDistance);

                    if (stop && ownDistance < brakingDistance + 1)
                    {
                        obstacleEntity = node.LightEntity;
                    }
                }

                obstacle.ObstacleEntity = obstacleEntity;
                obstacle.ObstacleType = obstacleType;
                approach.ApproachSpeed = destination.NextGlobalPathIndex < 0
                    ? math.max(math.sqrt(2 * settings.BrakePower * BrakingRate * ownDistance), NoNextNodeMinSpeed)
                    : -1;
            }

            /// <summary>
            /// The nearest car on the path crossing the car's way (see the system's summary); ahead
            /// distances are along the car's way (self.Forward) from its centre.
            /// </summary>
            private void FindCrossing(int pathIndex, in CarHashData self, float checkDistance, ref float nearest, ref Entity obstacleEntity, ref ObstacleType obstacleType)
            {
                if (!CarHashMap.TryGetFirstValue(pathIndex, out var car, out var iterator))
                {
                    return;
                }

                var right = math.normalize(new float3(self.Forward.z, 0, -self.Forward.x));

                do
                {
                    if (car.Entity == self.Entity || math.abs(math.dot(car.Forward, self.Forward)) > CrossingDot)
                    {
                        continue;
                    }

                    // The point of the other car's body nearest the car's line, its side and ahead distances.
                    var backSide = math.dot(car.BackwardPoint - self.Position, right);
                    var frontSide = math.dot(car.ForwardPoint - self.Position, right);
                    var t = backSide != frontSide ? math.saturate(backSide / (backSide - frontSide)) : 0;
                    var inWay = math.lerp(car.BackwardPoint, car.ForwardPoint, t) - self.Position;
                    var ahead = math.dot(inWay, self.Forward);

                    if (math.abs(math.dot(inWay, right)) < self.Bounds.Extents.x + car.Bounds.Extents.x && ahead > 0 && ahead < nearest)
                    {
                        nearest = ahead;
                        obstacleEntity = car.Entity;
                        obstacleType = ObstacleType.Intersect_2_TargetCarCloseToIntersectPoint;
                        continue;
                    }

                    // Where their ways cross: this car's distance to it and the other car's.
                    var cross = self.Forward.x * car.Forward.z - self.Forward.z * car.Forward.x;
                    var toCar = car.Position - self.Position;
                    var own = (toCar.x * car.Forward.z - toCar.z * car.Forward.x) / cross;
                    var other = (toCar.x * self.Forward.z - toCar.z * self.Forward.x) / cross;

                    if (math.abs(car.Speed) > 0.1f && own > 0 && other > 0 && own < nearest && other < checkDistance
                        && (own > other || own == other && self.Entity.Index > car.Entity.Index))
                    {
                        nearest = own;
                        obstacleEntity = car.Entity;
                        obstacleType = ObstacleType.Intersect_3_OtherHasPriority;
                    }
                }
                while (CarHashMap.TryGetNextValue(out car, ref iterator));
            }

            /// <summary>
            /// A car on the path is ahead by distanceToPathEnd minus its own distance to the path
            /// end, where distanceToPathEnd is the searching car's distance to that path's end.
            /// </summary>
            private void FindNearest(int pathIndex, Entity self, float distanceToPathEnd, ref float nearest, ref Entity obstacleEntity)
            {
                if (!CarHashMap.TryGetFirstValue(pathIndex, out var car, out var iterator))
                {
                    return;
                }

                do
                {
                    var gap = distanceToPathEnd - car.DistanceToEnd;

                    if (car.Entity != self && gap > 0 && gap < nearest)
                    {
                        nearest = gap;
                        obstacleEntity = car.Entity;
                    }
                }
                while (CarHashMap.TryGetNextValue(out car, ref iterator));
            }
        }
    }
}
