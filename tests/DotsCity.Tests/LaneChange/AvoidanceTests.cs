/*
 * Tests car avoidance in a TrafficCity. Avoiding builds the shared avoidance setup. Crossing and
 * BoxAhead build two fixed scenes on top of it: two cars placed short of the point where
 * perpendicular straight paths cross, or one car with a physics box standing on its lane ahead.
 * Each test steps frames in a bounded loop, samples the avoidance state, obstacle, speed, path
 * index or position every frame, and latches what it saw. Its assertions then check those flags
 * and where the cars ended up. The loop bounds stop a stalled scene from running forever, and the
 * assertions after each loop then fail.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Rentanix.CityEditor.Utils;
using Rentanix.Gameplay.Road;
using Unity.Physics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class AvoidanceTests
    {
        /// <summary>A city on these roads with avoidance support, the collision config of this avoidance type and cars of its own.</summary>
        private static TrafficCity Avoiding(TrafficCollisionConfigAuthoring.AvoidanceType type, List<RoadSceneUtils.RawPathData> roads, int cars = 0, System.Action<GameObject> configs = null,
            System.Action<Rentanix.DotsCity.RuntimeRoad.RuntimeRawSceneManager> generatorSetup = null) =>
            new TrafficCity(cars, roads, generatorSetup: generatorSetup, configs: go =>
            {
                // Turns on avoidance support in the shared traffic settings. The collision config
                // then gets the requested avoidance type through its private field, and the
                // avoidance and custom-destination configs are added alongside it.
                go.GetComponent<TrafficSettings>().TrafficSettingsConfig.AvoidanceSupport = true;
                RoadScene.SetField(go.AddComponent<TrafficCollisionConfigAuthoring>(), "avoidanceType", type);
                go.AddComponent<TrafficAvoidanceConfigAuthoring>();
                go.AddComponent<TrafficCustomDestinationConfigAuthoring>();
                // Caller configs run last, so they can add components to the settings set above or
                // change them.
                configs?.Invoke(go);
            });

        /// <summary>A city on two roads crossing at right angles with simple avoidance, and a car on each of two straight paths across
        /// its crossroad at right angles, each the given distance before the point where the paths cross.</summary>
        private static TrafficCity Crossing(float beforeA, float beforeB, out Entity carA, out int pathA, out Entity carB, out int pathB)
        {
            // One road runs along x at z = 10 and the other along z at x = 10, so the two roads
            // cross at (10, 0, 10).
            var traffic = Avoiding(TrafficCollisionConfigAuthoring.AvoidanceType.Simple, RoadGenerationTests.Roads(
                new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) },
                new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) }));
            traffic.City.Frames(3);
            var graph = traffic.Graph;
            // Only paths whose length is within 0.1 of 14.1 are kept as the straight paths across
            // the crossroad.
            var straight = Enumerable.Range(0, graph.allPaths.Length).Where(p => math.abs(graph.GetPathData(p).PathLength - 14.1f) < 0.1f).ToArray();
            float3 Dir(int p) => math.normalize(graph.GetEndPosition(p) - graph.GetStartPosition(p));
            var a = straight[0];
            // Path b is the first straight path at right angles to a, meaning the absolute dot
            // product of their directions is under 0.1.
            var b = straight.First(p => math.abs(math.dot(Dir(a), Dir(p))) < 0.1f);
            var (sa, sb, da, db) = (graph.GetStartPosition(a), graph.GetStartPosition(b), Dir(a), Dir(b));
            // Solves sa + da·t = sb + db·s in the xz plane for t. For example, with sa = (3, 10),
            // da = (1, 0), sb = (10, 3) and db = (0, 1), the numerator is 7·1 − (−7)·0 = 7 and the
            // denominator is 1, so t = 7 and the crossing is (10, 10). Parallel paths would give a
            // zero denominator, and choosing b at right angles rules that out.
            var t = ((sb.x - sa.x) * db.z - (sb.z - sa.z) * db.x) / (da.x * db.z - da.z * db.x);
            var crossing = sa + da * t;
            (pathA, pathB) = (a, b);
            // Each car is spawned along its path at the start-to-crossing distance minus its
            // before value, which leaves it that far short of the crossing.
            carA = LaneChangeTests.SpawnAt(traffic, a, math.distance(sa, crossing) - beforeA);
            carB = LaneChangeTests.SpawnAt(traffic, b, math.distance(sb, crossing) - beforeB);
            return traffic;
        }

        /// <summary>A city of one car on a straight road with advanced avoidance and raycast obstacle detection, a 2 m box
        /// standing on the car's lane 40 m ahead of it, and the point of the lane under the box.</summary>
        private static TrafficCity BoxAhead(out Entity car, out Entity box, out float3 lane, System.Action<GameObject> configs = null,
            System.Action<Rentanix.DotsCity.RuntimeRoad.RuntimeRawSceneManager> generatorSetup = null)
        {
            // A single straight road, 400 m long along x.
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(400, 0, 0) });
            var traffic = Avoiding(TrafficCollisionConfigAuthoring.AvoidanceType.Advanced, road, 1, go =>
            {
                // Obstacles are found only by raycast, which is why the raycast config is added
                // next.
                go.GetComponent<TrafficSettings>().TrafficSettingsConfig.DetectObstacleMode = DetectObstacleMode.RaycastOnly;
                go.AddComponent<TrafficRaycastConfigAuthoring>();
                configs?.Invoke(go);
            }, generatorSetup);
            traffic.City.Frames(3);
            car = traffic.Cars.Single();
            var manager = traffic.City.EntityManager;
            // The lane point lies 40 m ahead of the car along its current path.
            lane = traffic.Graph.GetPositionOnRoad(traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex, traffic.Get<LocalTransform>(car).Position, 40, out _);
            // The TrafficObstacleTag marks the box as a traffic obstacle. Its centre is placed 1 m
            // up, so the 2 m cube stands on the road surface.
            box = manager.CreateEntity(typeof(LocalTransform), typeof(LocalToWorld), typeof(PhysicsCollider), typeof(TrafficObstacleTag));
            manager.SetComponentData(box, LocalTransform.FromPositionRotation(lane + new float3(0, 1, 0), quaternion.identity));
            manager.SetComponentData(box, new PhysicsCollider { Value = Unity.Physics.BoxCollider.Create(new BoxGeometry { Orientation = quaternion.identity, Size = new float3(2, 2, 2) }) });
            return traffic;
        }

        [Fact]
        public void OfTwoCarsThatBlockEachOtherOneBacksOffToItsPointAndBothDriveOn()
        {
            // Both cars start 3 m from the crossing, so they reach it together and each blocks the
            // other.
            using var traffic = Crossing(3, 3, out var a, out var pathA, out var b, out var pathB);
            traffic.City.Frames(2);

            Assert.Equal(b, traffic.Get<TrafficObstacleComponent>(a).ObstacleEntity);
            Assert.Equal(a, traffic.Get<TrafficObstacleComponent>(b).ObstacleEntity);
            Assert.Equal(ObstacleType.Intersect_2_TargetCarCloseToIntersectPoint, traffic.Get<TrafficObstacleComponent>(a).ObstacleType);

            var manager = traffic.City.EntityManager;
            var backer = Entity.Null;
            var reversed = false;

            // Runs until a backer has been seen and has lost its custom destination, meaning the
            // back-off is over, or until 600 frames have passed.
            for (int i = 0; i < 600 && (backer == Entity.Null || manager.HasComponent<TrafficCustomDestinationComponent>(backer)); i++)
            {
                traffic.City.Frames(1);
                // The first car seen in CyclicObstacleAvoidance becomes the backer and is kept for
                // the rest of the loop.
                backer = backer != Entity.Null ? backer : new[] { a, b }.FirstOrDefault(c => traffic.Get<TrafficAvoidanceComponent>(c).State == AvoidanceState.CyclicObstacleAvoidance);
                // This flag latches once the backer's speed goes negative, which shows it actually
                // drove backwards.
                reversed |= backer != Entity.Null && traffic.Get<SpeedComponent>(backer).Value < 0;
            }

            Assert.NotEqual(Entity.Null, backer);
            Assert.True(reversed);
            Assert.Equal(AvoidanceState.Default, traffic.Get<TrafficAvoidanceComponent>(backer).State);
            Assert.Equal(PathForwardType.Forward, traffic.Get<TrafficPathComponent>(backer).PathDirection);
            traffic.City.Frames(300);

            // After 300 more frames, each car must have left the path it started on.
            Assert.All(new[] { (a, pathA), (b, pathB) }, car => Assert.NotEqual(car.Item2, traffic.Get<TrafficPathComponent>(car.Item1).CurrentGlobalPathIndex));
        }

        [Fact]
        public void ACarWhoseBackOffEndsBeforeItsPointDrivesOnToTheEndOfItsPath()
        {
            using var traffic = Crossing(3, 3, out var a, out var pathA, out var b, out var pathB);
            var manager = traffic.City.EntityManager;
            traffic.City.Frames(2);

            // Waits until either car has been given a custom destination, which marks the start of
            // its back-off.
            for (int i = 0; i < 600 && !manager.HasComponent<TrafficCustomDestinationComponent>(a) && !manager.HasComponent<TrafficCustomDestinationComponent>(b); i++)
            {
                traffic.City.Frames(1);
            }

            // The other car goes back to the pool, so the back-off ends before its point.
            var (backer, path, other) = manager.HasComponent<TrafficCustomDestinationComponent>(a) ? (a, pathA, b) : (b, pathB, a);
            // The other car's PooledEventTag is enabled, so it is sent back to the pool mid
            // back-off.
            manager.SetComponentEnabled<PooledEventTag>(other, true);
            var last = traffic.Get<LocalTransform>(backer).Position;

            // The position is sampled before each frame, so when the path index changes, last
            // holds the backer's final position on its old path.
            for (int i = 0; i < 600 && traffic.Get<TrafficPathComponent>(backer).CurrentGlobalPathIndex == path; i++)
            {
                last = traffic.Get<LocalTransform>(backer).Position;
                traffic.City.Frames(1);
            }

            Assert.False(manager.HasComponent<TrafficCustomDestinationComponent>(backer));
            // The backer must have left its path within 1.5 m of the path's end, and not partway
            // along it.
            Assert.True(math.distance(last, traffic.Graph.GetEndPosition(path)) < 1.5f, $"left its path at {last}");
        }

        [Fact]
        public void OfTwoCarsComingToTheCrossingOfTheirWaysTheFartherOneGivesWay()
        {
            // The far car starts 6.5 m short of the crossing and the near car 5 m short.
            using var traffic = Crossing(6.5f, 5, out var far, out var pathA, out var near, out var pathB);
            var gaveWay = false;

            for (int i = 0; i < 900 && traffic.Get<TrafficPathComponent>(far).CurrentGlobalPathIndex == pathA; i++)
            {
                traffic.City.Frames(1);
                var obstacle = traffic.Get<TrafficObstacleComponent>(far);
                // This latches once the far car treats the near one as an obstacle of type
                // Intersect_3_OtherHasPriority, meaning it yields.
                gaveWay |= obstacle.ObstacleEntity == near && obstacle.ObstacleType == ObstacleType.Intersect_3_OtherHasPriority;
                // Checked every frame: the near car must never treat the far one as its obstacle.
                Assert.NotEqual(far, traffic.Get<TrafficObstacleComponent>(near).ObstacleEntity);
            }

            Assert.True(gaveWay);
            Assert.NotEqual(pathA, traffic.Get<TrafficPathComponent>(far).CurrentGlobalPathIndex);
            Assert.NotEqual(pathB, traffic.Get<TrafficPathComponent>(near).CurrentGlobalPathIndex);
        }

        [Fact]
        public void WithAdvancedAvoidanceACarChangesToAFreeParallelLaneRoundAnObstacle()
        {
            // The road gets two lanes and lane changing is configured, so a free parallel lane
            // exists next to the box.
            using var traffic = BoxAhead(out var car, out var box, out _, go => go.AddComponent<TrafficChangeLaneConfigAuthoring>(), g => RoadScene.SetField(g, "laneCount", 2));
            var manager = traffic.City.EntityManager;
            var graph = traffic.Graph;
            var path = traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
            var changed = false;

            for (int i = 0; i < 900 && traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex == path; i++)
            {
                traffic.City.Frames(1);
                // Counts only frames where the ChangeLane state and the enabled changing-lane tag
                // appear together.
                changed |= traffic.Get<TrafficAvoidanceComponent>(car).State == AvoidanceState.ChangeLane && manager.IsComponentEnabled<TrafficChangingLaneEventTag>(car);
            }

            Assert.True(changed);
            // The car's new path must be one of the parallel paths of its starting path.
            Assert.Contains(traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex, Enumerable.Range(0, graph.GetParallelPaths(path, false).Length).Select(i => graph.GetParallelPaths(path, false)[i]));
            traffic.City.Frames(300);
            // A positive dot product with the road direction means the car has ended up past the
            // box.
            Assert.True(math.dot(traffic.Get<LocalTransform>(car).Position - manager.GetComponentData<LocalTransform>(box).Position, graph.GetEndPosition(path) - graph.GetStartPosition(path)) > 0);
        }

        [Fact]
        public void WithAdvancedAvoidanceACarGoesRoundAnObstacleOnItsLaneAndResumesItsLane()
        {
            using var traffic = BoxAhead(out var car, out _, out var lane);
            var manager = traffic.City.EntityManager;
            var graph = traffic.Graph;
            var path = traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
            var way = math.normalize(graph.GetEndPosition(path) - graph.GetStartPosition(path));
            var states = new HashSet<AvoidanceState>();
            var aside = 0f;

            // Stops once the car is 15 m past the lane point under the box along the road, or
            // after 1800 frames.
            for (int i = 0; i < 1800 && math.dot(traffic.Get<LocalTransform>(car).Position - lane, way) < 15; i++)
            {
                traffic.City.Frames(1);
                states.Add(traffic.Get<TrafficAvoidanceComponent>(car).State);
                var position = traffic.Get<LocalTransform>(car).Position;
                // Keeps the largest distance the car strayed from its original path, which shows
                // how far it swerved.
                aside = math.max(aside, math.distance(position, graph.GetClosestPoint(path, position)));
            }

            traffic.City.Frames(120);

            Assert.Contains(AvoidanceState.ObstacleAvoidance, states);
            Assert.Contains(AvoidanceState.ResumeToTarget, states);
            // A swerve of more than 1.5 m shows the car went round the box rather than through it.
            Assert.True(aside > 1.5f);
            var end = traffic.Get<LocalTransform>(car).Position;
            Assert.True(math.dot(end - lane, way) > 15);
            // Back on its way along the lane: heading for a route node of it, less than a metre aside.
            var back = traffic.Get<TrafficPathComponent>(car);
            // The destination waypoint lies within 1 cm of the car's current path, so the car is
            // steering for a point on its lane again.
            Assert.True(math.distance(back.DestinationWayPoint, graph.GetClosestPoint(back.CurrentGlobalPathIndex, back.DestinationWayPoint)) < 0.01f);
            Assert.True(math.distance(end, graph.GetClosestPoint(back.CurrentGlobalPathIndex, end)) < 1);
            Assert.Equal(AvoidanceState.Default, traffic.Get<TrafficAvoidanceComponent>(car).State);
            Assert.False(manager.HasComponent<TrafficCustomDestinationComponent>(car));
        }
    }
}
