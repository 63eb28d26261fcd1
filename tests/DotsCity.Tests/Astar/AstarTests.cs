using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Pathfinding;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.ThirdParty.Astar;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Astar
{
    public class AstarTests
    {
        private static AstarPath Pathfinder() =>
            CityWorld.Add<AstarPath>("A*", astar => astar.graphs = new NavGraph[] { new PointGraph(), new PointGraph() });

        private static List<GraphNode> Nodes(AstarEntityGraphBase graph)
        {
            var nodes = new List<GraphNode>();
            graph.PointGraph.GetNodes(nodes.Add);
            return nodes;
        }

        private static Entity[] All<T>(CityWorld city) =>
            city.EntityManager.CreateEntityQuery(typeof(T)).ToEntityArray(Allocator.Temp).ToArray();

        [Fact]
        public void TheStaticGraphsHoldANodePerRoadNodeAndALinkPerConnection()
        {
            using var city = new CityWorld();
            Pathfinder();
            var pedestrianGraph = CityWorld.Add<AstarPedestrianStaticGraph>("Pedestrian Graph");
            city.Frames(2);
            Assert.Empty(Nodes(pedestrianGraph));

            RoadScene.Build().generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);
            var trafficGraph = CityWorld.Add<AstarTrafficStaticGraph>("Traffic Graph", graph => RoadScene.SetField(graph, "localGraphIndex", 1));
            city.Frames(1);

            var manager = city.EntityManager;
            var walkways = All<NodeSettingsComponent>(city);
            var walkwayLinks = walkways.SelectMany(n => manager.GetBuffer<NodeConnectionDataElement>(n).ToArray().Select(c => (n, c.ConnectedEntity))).ToHashSet();
            Assert.Equal(walkways.Length, Nodes(pedestrianGraph).Count);
            Assert.Equal(walkwayLinks, Nodes(pedestrianGraph).SelectMany(a => a.connections.Select(c => (pedestrianGraph.GetEntity(a), pedestrianGraph.GetEntity(c.node)))).ToHashSet());

            var lanes = All<TrafficNodeComponent>(city);
            var laneLinks = lanes.SelectMany(n => manager.GetBuffer<PathConnectionElement>(n).ToArray().Select(c => (n, c.ConnectedNodeEntity))).ToHashSet();
            Assert.Equal(lanes.Length, Nodes(trafficGraph).Count);
            Assert.Equal(laneLinks, Nodes(trafficGraph).SelectMany(a => a.connections.Select(c => (trafficGraph.GetEntity(a), trafficGraph.GetEntity(c.node)))).ToHashSet());
            var lane = lanes.First(n => manager.GetBuffer<PathConnectionElement>(n).Length > 0);
            var node = Nodes(trafficGraph).Single(n => trafficGraph.GetEntity(n) == lane);
            Assert.Equal((UnityEngine.Vector3)manager.GetComponentData<LocalTransform>(lane).Position, (UnityEngine.Vector3)node.position);
        }
    
        private static HashSet<(Entity, Entity)> Links(AstarEntityGraphBase graph) =>
            Nodes(graph).SelectMany(a => a.connections.Select(c => (graph.GetEntity(a), graph.GetEntity(c.node)))).ToHashSet();

        private static HashSet<(Entity, Entity)> WalkwayLinks(CityWorld city) =>
            All<NodeSettingsComponent>(city).SelectMany(n => city.EntityManager.GetBuffer<NodeConnectionDataElement>(n).ToArray().Select(c => (n, c.ConnectedEntity))).ToHashSet();

        private static HashSet<(Entity, Entity)> LaneLinks(CityWorld city) =>
            All<TrafficNodeComponent>(city).SelectMany(n => city.EntityManager.GetBuffer<PathConnectionElement>(n).ToArray().Select(c => (n, c.ConnectedNodeEntity))).ToHashSet();

        [Fact]
        public void TheRuntimeGraphsFollowTheSegmentsAddedAndRemoved()
        {
            using var city = new CityWorld();
            Pathfinder();
            var (generator, roadManager) = RoadScene.Build();
            var sceneRoads = CityWorld.Add<RuntimeRoadManager>("Runtime Road Segments", m => RoadScene.SetField(m, "roadManager", roadManager));
            var pedestrianGraph = CityWorld.Add<AstarPedestrianRuntimeGraphModifier>("Pedestrian Graph", g => RoadScene.SetField(g, "runtimeRoadManager", sceneRoads));
            var trafficGraph = CityWorld.Add<AstarTrafficRuntimeGraphModifier>("Traffic Graph", g =>
            {
                RoadScene.SetField(g, "runtimeRoadManager", sceneRoads);
                RoadScene.SetField(g, "localGraphIndex", 1);
            });
            int changes = 0;
            trafficGraph.OnGraphChanged += () => changes++;
            var segments = generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);

            Assert.Equal(segments.Count, changes);
            Assert.Equal(All<NodeSettingsComponent>(city).Length, Nodes(pedestrianGraph).Count);
            Assert.Equal(WalkwayLinks(city), Links(pedestrianGraph));
            Assert.Equal(All<TrafficNodeComponent>(city).Length, Nodes(trafficGraph).Count);
            Assert.Equal(LaneLinks(city), Links(trafficGraph));

            var west = segments.Single(s => s.GetNode(0).Position == new UnityEngine.Vector3(-90, 0, 10));
            var westScene = sceneRoads.Segments.Single(s => s.crossroadData.ContainsValue(west));
            Assert.Contains(westScene.crossroadData.Keys.Single().TrafficNodes, n => n.MergeNode != null);
            Assert.Contains(westScene.pedestrianNodes, n => n.MergeNode != null);
            roadManager.RemoveSegment(west);
            city.Frames(1);

            Assert.Equal(segments.Count + 1, changes);
            Assert.Equal(All<NodeSettingsComponent>(city).Length, Nodes(pedestrianGraph).Count);
            Assert.Equal(WalkwayLinks(city), Links(pedestrianGraph));
            Assert.Equal(All<TrafficNodeComponent>(city).Length, Nodes(trafficGraph).Count);
            Assert.Equal(LaneLinks(city), Links(trafficGraph));
        }
    }
}
