/*
 * Checks lane changing on a straight two-lane road, and provides SpawnAt, which the other traffic
 * tests import to place a car at a distance along a path. The test drops a car ahead to a lane
 * limit of 2 and waits for the follower to raise its changing-lane event with the parallel lane as
 * target. It then spawns a car on that lane just ahead of the follower, which must yield to it
 * with zero throttle. After 300 more frames the change must be complete: the follower sits on the
 * parallel path's line within 0.01 and is past the slow car.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class LaneChangeTests
    {
        /// <summary>
        /// Spawns through TrafficSpawnerSystem. The position comes from walking the given distance
        /// from the path's start, and the waypoint index found along the way becomes the target
        /// waypoint. The rotation faces along the straight line from the path's start to its end.
        /// </summary>
        internal static Entity SpawnAt(TrafficCity traffic, int path, float distance)
        {
            var graph = traffic.Graph;
            var position = graph.GetPositionOnRoad(path, graph.GetStartPosition(path), distance, out var node);
            return traffic.City.World.GetExistingSystemManaged<TrafficSpawnerSystem>().Spawn(new TrafficSpawnParams
            {
                NodeEntity = traffic.Resolver.TryToGetSourceNode(path),
                GlobalPathIndex = path,
                Position = position,
                Rotation = quaternion.LookRotationSafe(graph.GetEndPosition(path) - graph.GetStartPosition(path), math.up()),
                TargetWaypointIndex = node,
            }, false);
        }

        [Fact]
        public void ACarBehindASlowerOneChangesToTheFreeParallelLaneYieldingToACarThereAndFinishesOnIt()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(400, 0, 0) });
            using var traffic = new TrafficCity(1, road, configs: go => go.AddComponent<TrafficChangeLaneConfigAuthoring>(),
                generatorSetup: g => RoadScene.SetField(g, "laneCount", 2));
            traffic.City.Frames(3);
            var manager = traffic.City.EntityManager;
            var car = traffic.Cars.Single();
            var lane = traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
            var parallel = traffic.Graph.GetParallelPaths(lane, false)[0];
            // The slow car is placed 60 along the follower's own lane, so it becomes the
            // follower's obstacle.
            var slow = SpawnAt(traffic, lane, 60);
            traffic.City.Frames(1);
            manager.SetComponentData(slow, new SpeedComponent { LaneLimit = 2 });

            // Fails if no lane change starts within 30 s of simulated time.
            while (!manager.IsComponentEnabled<TrafficChangingLaneEventTag>(car))
            {
                traffic.City.Frames(1);
                Assert.True(traffic.City.World.Time.ElapsedTime < 30);
            }

            Assert.Equal(slow, traffic.Get<TrafficObstacleComponent>(car).ObstacleEntity);
            Assert.Equal(parallel, traffic.Get<TrafficChangeLaneComponent>(car).TargetPathGlobalIndex);
            // PathLength minus the follower's DistanceToEndOfPath turns its remaining distance
            // into a distance along the parallel path. Adding 3 places the new car alongside the
            // follower and slightly ahead of it.
            var there = SpawnAt(traffic, parallel, traffic.Graph.GetPathData(parallel).PathLength - traffic.Get<TrafficDestinationComponent>(car).DistanceToEndOfPath + 3);
            traffic.City.Frames(2);

            Assert.Equal(there, traffic.Get<TrafficObstacleComponent>(car).ObstacleEntity);
            Assert.Equal(ObstacleType.DefaultPath, traffic.Get<TrafficObstacleComponent>(car).ObstacleType);
            // Yielding shows as zero throttle while the car on the target lane is the follower's
            // obstacle.
            Assert.Equal(0, traffic.Get<VehicleInputReader>(car).Throttle);

            traffic.City.Frames(300);

            Assert.False(manager.IsComponentEnabled<TrafficChangingLaneEventTag>(car));
            Assert.True(traffic.Get<TrafficChangeLaneComponent>(car).Complete);
            Assert.Equal(parallel, traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex);
            Assert.True(math.distance(traffic.Graph.GetClosestPoint(parallel, traffic.Get<LocalTransform>(car).Position), traffic.Get<LocalTransform>(car).Position) < 0.01f);
            Assert.True(traffic.Get<LocalTransform>(car).Position.x > traffic.Get<LocalTransform>(slow).Position.x);
        }
    }
}
