/*
 * Checks how the runtime road manager keeps segments in sync with the ECS world. Generated
 * segments become lane entities, path graph entries, resolver mappings and spatial lookups, and
 * removing a segment takes its share out of each. Removed segments return to the generator pool by
 * reference and are reused. Crossroads get two light handlers whose phases, IDs and links to lanes
 * and crosswalks are verified.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Custom;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class RoadManagerTests
    {
        /// <summary>
        /// GetSingleton throws unless exactly one entity has the component.
        /// </summary>
        private static T Singleton<T>(CityWorld city) where T : struct, IComponentData =>
            city.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingleton<T>();

        [Fact]
        public void SegmentsGoIntoTheWorldAndTheGraphAndOutAgain()
        {
            using var city = new CityWorld();
            var (generator, manager) = RoadScene.Build();
            var segments = generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);

            var graph = Singleton<PathGraphSystem.Singleton>(city);
            var resolver = Singleton<TrafficNodeResolverSystem.RuntimePathDataRef>(city);
            var lanes = city.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficNodeComponent>());
            // Every segment path gets exactly one slot in the graph.
            Assert.Equal(segments.Sum(s => s.AllPaths.Count), graph.allPaths.Length);
            Assert.Equal(34, lanes.CalculateEntityCount());

            // The west road: its eastbound lane ends where the crossroad's lanes start.
            var west = segments.Single(s => s.GetNode(0).Position == new Vector3(-90, 0, 10));
            // GetPathIndex returns the global index, which must match what the path itself stores.
            var eastbound = west.GetPathIndex(0);
            Assert.Equal(eastbound, west.AllPaths[0].GlobalPathIndex);
            // Three paths leave the crossroad entry that the eastbound lane feeds.
            Assert.Equal(3, graph.GetConnectedPaths(eastbound).Length);
            // The resolver maps a path index to its source and end lane entities.
            Assert.True(resolver.TryGetValue(eastbound, out var source, out var end));
            Assert.Equal(eastbound, city.EntityManager.GetBuffer<PathConnectionElement>(source)[0].GlobalPathIndex);
            Assert.Equal(eastbound, PathHashMapSystem.GetClosestPath(new Vector3(-50, 0, 8)));
            var next = graph.GetConnectedPaths(eastbound)[0];
            // The crossroad path it leads into has the eastbound lane as its only incoming path.
            Assert.Equal(1, graph.GetConnectedByPaths(next).Length);

            manager.RemoveSegment(west);
            city.Frames(1);

            // A removed path stays in the graph array but is marked with PathIndex -1.
            Assert.Equal(-1, graph.GetPathData(eastbound).PathIndex);
            // Removing the west road drops 34 to 32 lane entities.
            Assert.Equal(32, lanes.CalculateEntityCount());
            // The end lane belongs to the crossroad, so it survives; only the road's own source
            // lane is destroyed.
            Assert.True(city.EntityManager.Exists(end));
            Assert.False(city.EntityManager.Exists(source));
            Assert.Equal(0, graph.GetConnectedByPaths(next).Length);
            // The spatial lookup no longer returns the removed path for a point on it.
            Assert.NotEqual(eastbound, PathHashMapSystem.GetClosestPath(new Vector3(-50, 0, 8)));
            Assert.DoesNotContain(west, manager.Segments);
        }

        [Fact]
        public void RemovedSegmentsGoBackToTheGeneratorPools()
        {
            using var city = new CityWorld();
            var (generator, manager) = RoadScene.Build();
            var first = generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);
            var removed = new List<RuntimeSegmentCustom>();
            // OnRemoved receives the list of removed segments.
            manager.OnRemoved += list => removed.AddRange(list);

            manager.RemoveSegments(first.ToList());

            Assert.Equal(first.Count, removed.Count);
            // Each removed segment is emptied: no nodes, paths or pedestrian nodes remain.
            Assert.All(first, s => Assert.Equal(0, s.NodeCount + s.AllPaths.Count + s.PedestrianNodes.Count));
            // Membership is checked by reference, since emptied segments may compare as equal to
            // one another.
            Assert.All(first, s => Assert.Contains(RuntimeGenerationUtils.SegmentPool, p => ReferenceEquals(p, s)));
            Assert.Empty(manager.Segments);

            var second = generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(1);
            // The second generation took its segments out of the pool, so none of them is still
            // there.
            Assert.All(second, s => Assert.DoesNotContain(RuntimeGenerationUtils.SegmentPool, p => ReferenceEquals(p, s)));
            Assert.Equal(second.Count, manager.Segments.Count);
        }

        [Fact]
        public void GeneratingTheSameRoadsAgainAfterRemovingThemFindsTheSameCrossroad()
        {
            using var city = new CityWorld();
            var (generator, manager) = RoadScene.Build();
            // Two roads that each bend 5 m before they cross.
            List<RoadSceneUtils.RawPathData> Roads() => RoadGenerationTests.Roads(
                new[] { new Vector3(-90, 0, 10), new Vector3(5, 0, 10), new Vector3(110, 0, 30) },
                new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 5), new Vector3(30, 0, 110) });
            var first = generator.CreateRoads(Roads());
            city.Frames(3);
            var shape = (first.Count, first.Count(s => s.NodeCount == 4));
            manager.RemoveSegments(first.ToList());

            var second = generator.CreateRoads(Roads());
            city.Frames(1);

            // One crossroad plus its four arms, both times.
            Assert.Equal((5, 1), shape);
            Assert.Equal(shape, (second.Count, second.Count(s => s.NodeCount == 4)));
        }

        [Fact]
        public void APointOnALaneJustPastACrossroadBelongsToThatLaneNotToTheTurnsIntoIt()
        {
            using var city = new CityWorld();
            var (generator, _) = RoadScene.Build();
            var segments = generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);

            // The south road of the east crossroad: its southbound lane runs down x = 28 from z = 2.94.
            var south = segments.Single(s => s.GetNode(0).Position == new Vector3(30, 0, -90));
            // Local path 1 of this road is its southbound lane.
            var southbound = south.GetPathIndex(1);
            // 3.4 m down that lane; the turns into it end at z = 2.94 and have no samples past their end.
            Assert.Equal(southbound, PathHashMapSystem.GetClosestPath(new Vector3(28, 0, -0.5f)));
        }

        [Fact]
        public void CrossroadsGetLightHandlersWithTheirPhases()
        {
            using var city = new CityWorld();
            var (generator, manager) = RoadScene.Build();
            var segments = generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);
            var entityManager = city.EntityManager;
            var crossroad = segments.First(s => s.NodeCount == 4);
            // Only four-node crossroads get handlers, two each; the two-node segment gets none.
            var lights = manager.GetLightEntities(crossroad);

            Assert.Equal(2, lights.Count);
            Assert.Empty(manager.GetLightEntities(segments.First(s => s.NodeCount == 2)));
            var phases = entityManager.GetBuffer<LightHandlerStateElement>(lights[1]).AsNativeArray().ToArray();
            // The second handler starts at Stop, then Go, then Attention, over a 26 s cycle.
            Assert.Equal(new[] { LightState.Stop, LightState.Go, LightState.Attention }, phases.Select(p => p.LightState));
            Assert.Equal(26f, entityManager.GetComponentData<LightHandlerComponent>(lights[1]).CycleDuration);
            // Handler IDs are the crossroad's ID plus one.
            Assert.Equal(crossroad.CrossroadID + 1, entityManager.GetComponentData<LightHandlerID>(lights[1]).Value);
            Assert.True(entityManager.IsComponentEnabled<LightHandlerInitTag>(lights[0]));

            // Entry lanes wait on their node's light; crosswalks take the other phase.
            var entry = crossroad.GetNode(0);
            // A node's LightIndex selects which of the two handlers its entry lane waits on.
            Assert.Equal(lights[entry.LightIndex], entityManager.GetComponentData<TrafficNodeComponent>(manager.GetLaneEntity(entry, 0, false)).LightEntity);
            var crosswalk = entityManager.GetComponentData<NodeLightSettingsComponent>(manager.GetPedestrianEntity(entry.CrosswalkNodeLeft));
            Assert.True(crosswalk.HasCrosswalk);
            // With two handlers, (i + 1) % 2 picks the other one: 0 gives 1 and 1 gives 0.
            Assert.Equal(lights[(entry.LightIndex + 1) % 2], crosswalk.LightEntity);
        }
    }
}
