using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Rentanix.Gameplay.Road;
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
        /// <summary>A crossroad with avoidance support, the collision config of this avoidance type and no cars of its own.</summary>
        private static TrafficCity Crossroad(TrafficCollisionConfigAuthoring.AvoidanceType type) => new TrafficCity(0, RoadGenerationTests.Roads(
            new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) },
            new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) }), configs: go =>
            {
                go.GetComponent<TrafficSettings>().TrafficSettingsConfig.AvoidanceSupport = true;
                RoadScene.SetField(go.AddComponent<TrafficCollisionConfigAuthoring>(), "avoidanceType", type);
                go.AddComponent<TrafficAvoidanceConfigAuthoring>();
                go.AddComponent<TrafficCustomDestinationConfigAuthoring>();
            });

        /// <summary>Two straight paths across the crossroad at right angles, and the point where they cross.</summary>
        private static (int, int, float3) CrossingPaths(TrafficCity traffic)
        {
            var graph = traffic.Graph;
            var straight = Enumerable.Range(0, graph.allPaths.Length).Where(p => math.abs(graph.GetPathData(p).PathLength - 14.1f) < 0.1f).ToArray();
            float3 Dir(int p) => math.normalize(graph.GetEndPosition(p) - graph.GetStartPosition(p));
            var a = straight[0];
            var b = straight.First(p => math.abs(math.dot(Dir(a), Dir(p))) < 0.1f);
            var (sa, sb, da, db) = (graph.GetStartPosition(a), graph.GetStartPosition(b), Dir(a), Dir(b));
            var t = ((sb.x - sa.x) * db.z - (sb.z - sa.z) * db.x) / (da.x * db.z - da.z * db.x);
            return (a, b, sa + da * t);
        }

        [Fact]
        public void OfTwoCarsThatBlockEachOtherOneBacksOffToItsPointAndBothDriveOn()
        {
            using var traffic = Crossroad(TrafficCollisionConfigAuthoring.AvoidanceType.Simple);
            traffic.City.Frames(3);
            var graph = traffic.Graph;
            var (pathA, pathB, crossing) = CrossingPaths(traffic);
            var a = LaneChangeTests.SpawnAt(traffic, pathA, math.distance(graph.GetStartPosition(pathA), crossing) - 3);
            var b = LaneChangeTests.SpawnAt(traffic, pathB, math.distance(graph.GetStartPosition(pathB), crossing) - 3);
            traffic.City.Frames(2);

            Assert.Equal(b, traffic.Get<TrafficObstacleComponent>(a).ObstacleEntity);
            Assert.Equal(a, traffic.Get<TrafficObstacleComponent>(b).ObstacleEntity);
            Assert.Equal(ObstacleType.Intersect_2_TargetCarCloseToIntersectPoint, traffic.Get<TrafficObstacleComponent>(a).ObstacleType);

            var manager = traffic.City.EntityManager;
            var backer = Entity.Null;
            var reversed = false;

            for (int i = 0; i < 600 && (backer == Entity.Null || manager.HasComponent<TrafficCustomDestinationComponent>(backer)); i++)
            {
                traffic.City.Frames(1);
                backer = backer != Entity.Null ? backer : new[] { a, b }.FirstOrDefault(c => traffic.Get<TrafficAvoidanceComponent>(c).State == AvoidanceState.CyclicObstacleAvoidance);
                reversed |= backer != Entity.Null && traffic.Get<SpeedComponent>(backer).Value < 0;
            }

            Assert.NotEqual(Entity.Null, backer);
            Assert.True(reversed);
            Assert.Equal(AvoidanceState.Default, traffic.Get<TrafficAvoidanceComponent>(backer).State);
            Assert.Equal(PathForwardType.Forward, traffic.Get<TrafficPathComponent>(backer).PathDirection);
            traffic.City.Frames(300);

            Assert.All(new[] { (a, pathA), (b, pathB) }, car => Assert.NotEqual(car.Item2, traffic.Get<TrafficPathComponent>(car.Item1).CurrentGlobalPathIndex));
        }
    }
}
