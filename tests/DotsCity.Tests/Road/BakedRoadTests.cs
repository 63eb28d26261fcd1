using System.Linq;
using DotsCity.Player;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Initialization;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Road
{
    /// <summary>
    /// Two roads crossing at (10, 0, 10), placed as scene road objects in the entity sub-scene
    /// and baked when it loads.
    /// </summary>
    public class BakedRoadTests
    {
        /// <summary>With cars, the sub-scene holds the Player's traffic settings and the scene the traffic initializer; culling is off unless asked (the Player's).</summary>
        internal static CityWorld BakedCross(int cars = 0, System.Action<SubScene> scene = null, bool pedestrians = false, bool culling = false)
        {
            var city = new CityWorld();
            RoadSceneRun.AddLightService(System.IO.TextWriter.Null);
            if (cars > 0) CityWorld.Add<TrafficInitializer>("Traffic Initializer");
            if (pedestrians) CityWorld.Add<PedestrianInitializer>("Pedestrian Initializer", p => p.MinPedestrianCount = 0);
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            CityWorld.Add<SubScene>("EntitySubScene", s =>
            {
                if (culling) CityPlayer.AddCulling(s.Content);
                else
                {
                    var cull = new GameObject("Cull Config").AddComponent<CullSystemConfigAuthoring>();
                    cull.transform.SetParent(s.Content, false);
                    cull.HasCull = false;
                }
                if (cars > 0) TrafficScene.BuildSubScene(s.Content, cars);
                BakedRoadScene.BuildSubScene(s, RoadGenerationTests.Roads(
                    new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) },
                    new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) }));
                scene?.Invoke(s);
            });
            city.Frames(2);
            return city;
        }

        internal static Entity[] All<T>(EntityManager entityManager) => entityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).ToEntityArray(Allocator.Temp).ToArray();

        internal static Entity LaneAt(EntityManager entityManager, float3 position) =>
            All<TrafficNodeComponent>(entityManager).Single(e => math.distance(entityManager.GetComponentData<LocalTransform>(e).Position, position) < 0.01f);

        [Fact]
        public void SceneRoadsBakeIntoLaneNodesAndGraphPaths()
        {
            using var city = BakedCross();
            var entityManager = city.EntityManager;
            var graph = entityManager.CreateEntityQuery(ComponentType.ReadOnly<PathGraphSystem.Singleton>()).GetSingleton<PathGraphSystem.Singleton>();
            var resolver = entityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficNodeResolverSystem.RuntimePathDataRef>()).GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>();

            // Four roads of a lane each way and the crossroad, whose lanes are the road ends'.
            Assert.Equal(16, All<TrafficNodeComponent>(entityManager).Length);
            Assert.Equal(20, graph.allPaths.Length);

            // The west road's eastbound lane runs to the crossroad, where three paths go on.
            var west = LaneAt(entityManager, new float3(-90, 0, 8));
            var connection = entityManager.GetBuffer<PathConnectionElement>(west)[0];
            var path = connection.GlobalPathIndex;
            Assert.Equal(new float3(-90, 0, 8), graph.GetStartPosition(path));
            Assert.True(math.distance(entityManager.GetComponentData<LocalTransform>(connection.ConnectedNodeEntity).Position, graph.GetEndPosition(path)) < 0.01f);
            Assert.Equal(3, graph.GetConnectedPaths(path).Length);
            Assert.True(resolver.TryGetValue(path, out var source, out var end));
            Assert.Equal((west, connection.ConnectedNodeEntity), (source, end));
            Assert.True(entityManager.GetComponentData<TrafficNodeAvailableComponent>(west).IsAvailable);

            // The crossroad lists its lanes: four in, four out.
            var crossroad = All<SegmentTrafficNodeData>(entityManager).Single(s => entityManager.GetBuffer<SegmentTrafficNodeData>(s).Length == 8);
            Assert.Contains(connection.ConnectedNodeEntity, entityManager.GetBuffer<SegmentTrafficNodeData>(crossroad).AsNativeArray().ToArray().Select(n => n.Entity));
        }

        [Fact]
        public void CrossroadLightsBakeWithTheirPhasesAndShowOnTheTrafficLights()
        {
            using var city = BakedCross();
            var entityManager = city.EntityManager;
            var handlers = entityManager.CreateEntityQuery(typeof(LightHandlerComponent), typeof(LightHandlerID)).ToEntityArray(Allocator.Temp).ToArray();

            Assert.Equal(new[] { 1000400, 1000401 }, handlers.Select(h => entityManager.GetComponentData<LightHandlerID>(h).Value).OrderBy(id => id));
            Assert.All(handlers, h => Assert.Equal(3, entityManager.GetBuffer<LightHandlerStateElement>(h).Length));
            Assert.All(handlers, h => Assert.Equal(26, entityManager.GetComponentData<LightHandlerComponent>(h).CycleDuration));

            // The west road's lane into the crossroad waits for the crossroad's light.
            var entering = LaneAt(entityManager, new float3(2.9355f, 0, 8));
            Assert.Contains(entityManager.GetComponentData<TrafficNodeComponent>(entering).LightEntity, handlers);

            // Each traffic light frame shows its handler's state.
            city.Frames(60);

            foreach (var frame in entityManager.CreateEntityQuery(typeof(LightFrameData), typeof(LightHandlerID)).ToEntityArray(Allocator.Temp))
            {
                var id = entityManager.GetComponentData<LightHandlerID>(frame).Value;
                var state = entityManager.GetComponentData<LightHandlerComponent>(handlers.Single(h => entityManager.GetComponentData<LightHandlerID>(h).Value == id)).State;
                var data = entityManager.GetComponentData<LightFrameData>(frame);
                Assert.Equal(state == Rentanix.Gameplay.Road.LightState.Green, entityManager.IsComponentEnabled<MaterialMeshInfo>(data.GreenEntity));
                Assert.Equal(state == Rentanix.Gameplay.Road.LightState.Red, entityManager.IsComponentEnabled<MaterialMeshInfo>(data.RedEntity));
            }
        }

        [Fact]
        public void PedestrianNodesMergeAtCrosswalksThatBlockTheirPaths()
        {
            using var city = BakedCross();
            var entityManager = city.EntityManager;
            var nodes = All<NodeSettingsComponent>(entityManager);

            // Each road end's walkway node merges into the crossroad's crosswalk node on it.
            Assert.Equal(80, nodes.Length);
            var crosswalks = nodes.Where(n => entityManager.GetComponentData<NodeLightSettingsComponent>(n).CrosswalkIndex >= 0).ToArray();
            Assert.Equal(8, crosswalks.Length);

            foreach (var node in crosswalks)
            {
                var light = entityManager.GetComponentData<NodeLightSettingsComponent>(node);
                Assert.True(entityManager.HasComponent<LightHandlerComponent>(light.LightEntity));

                // Linked to the crosswalk's other end, a corner and the road's walkway.
                var links = entityManager.GetBuffer<NodeConnectionDataElement>(node).AsNativeArray().ToArray().Select(c => c.ConnectedEntity).ToArray();
                Assert.Equal(3, links.Length);
                Assert.All(links, l => Assert.True(entityManager.HasComponent<NodeSettingsComponent>(l)));
                Assert.Contains(links, l => entityManager.GetComponentData<NodeLightSettingsComponent>(l).CrosswalkIndex == light.CrosswalkIndex);

                // The lane at the crosswalk knows its pedestrian nodes.
                var lane = entityManager.GetComponentData<NodeLinkedTrafficNodeComponent>(node).LinkedEntity;
                Assert.Contains(node, entityManager.GetBuffer<ConnectedPedestrianNodeElement>(lane).AsNativeArray().ToArray().Select(p => p.PedestrianNodeEntity));

                // The crossroad paths leaving or reaching the crosswalk's road are the ones it blocks.
                Assert.Equal(6, entityManager.GetBuffer<NodeCrosswalkRelatedPathElement>(node).Length);
            }
        }

        [Fact]
        public void WithRoadStreamingPedestrianLinksIntoOtherSectionsAreHashed()
        {
            // The crossroad in the main section, the roads in section 1 (not loaded).
            using var city = BakedCross(0, scene =>
            {
                RoadScene.SetField(scene.Content.GetComponentsInChildren<StreamingLevelConfigAuthoring>(true).Single(), "roadStreamingIsEnabled", true);

                foreach (var segment in scene.Content.GetComponentsInChildren<Rentanix.Gameplay.Road.RoadSegment>(true))
                {
                    segment.SectionIndex = segment.name.StartsWith("Road") ? 1 : 0;
                }

                // The road ends link to the crosswalk nodes instead of lying on them.
                foreach (var node in scene.Content.GetComponentsInChildren<Rentanix.Gameplay.Road.PedestrianNode>(true).Where(n => n.MergeNode != null && n.ConnectedTrafficNode != null))
                {
                    node.DefaultConnectedPedestrianNodes.Add(node.MergeNode);
                    node.MergeNode.DefaultConnectedPedestrianNodes.Add(node);
                    node.MergeNode.MergeNode = null;
                    node.MergeNode = null;
                }
            });
            var entityManager = city.EntityManager;
            var nodes = All<NodeSettingsComponent>(entityManager);
            Assert.Equal(8, nodes.Length);

            // Each crosswalk node is a boundary node hashed by its cell, and its link into the road
            // section is kept as the linked node's cell hash (the same cell: the road end lies on it).
            // (The road ends, in the unloaded section, are listed by their road segments too.)
            var boundaryNodes = All<SegmentPedestrianNodeData>(entityManager).SelectMany(s => entityManager.GetBuffer<SegmentPedestrianNodeData>(s).AsNativeArray().ToArray()).Select(n => n.Entity).Where(e => e != Entity.Null);
            Assert.Equal(nodes.OrderBy(n => n.Index), boundaryNodes.OrderBy(n => n.Index));

            foreach (var node in nodes)
            {
                var hashes = entityManager.GetBuffer<NodeSectionConnectionDataElement>(node).AsNativeArray().ToArray().Select(h => h.ConnectedHash).ToArray();
                var links = entityManager.GetBuffer<NodeConnectionDataElement>(node);
                Assert.Equal(links.Length, hashes.Length);
                Assert.Equal(2, hashes.Count(h => h == -1));
                var nodeHash = entityManager.GetComponentData<PedestrianSectionData>(node).NodeHash;
                Assert.Equal(HashMapHelper.GetHashMapPosition(entityManager.GetComponentData<LocalTransform>(node).Position, 100), nodeHash);
                Assert.Equal(nodeHash, hashes.Single(h => h >= 0));
            }
        }

        [Fact]
        public void ALinkThroughSubNodesBakesIntoAChainOfWalkwayNodes()
        {
            // The first link of the west road's first walkway node runs through a point 2 m aside.
            Rentanix.Gameplay.Road.PedestrianNode source = null, target = null;
            using var city = BakedCross(0, scene =>
            {
                source = scene.Content.GetComponentsInChildren<Rentanix.Gameplay.Road.PedestrianNode>(true).First(n => n.transform.position == new Vector3(-90, 0, 15));
                target = source.DefaultConnectedPedestrianNodes[0];
                source.SubNodeLinks.Add(new Rentanix.Gameplay.Road.PedestrianNode.SubNodeLink { TargetNode = target, Points = { (source.transform.position + target.transform.position) / 2 + new Vector3(0, 0, 2) } });
            });
            var entityManager = city.EntityManager;
            Entity At(Vector3 position) => All<NodeSettingsComponent>(entityManager).Single(n => math.distance(entityManager.GetComponentData<LocalTransform>(n).Position, position) < 0.01f);
            Entity[] Links(Entity node) => entityManager.GetBuffer<NodeConnectionDataElement>(node).AsNativeArray().ToArray().Select(c => c.ConnectedEntity).ToArray();

            Assert.Equal(81, All<NodeSettingsComponent>(entityManager).Length);
            var (from, to) = (At(source.transform.position), At(target.transform.position));
            var subNode = At((source.transform.position + target.transform.position) / 2 + new Vector3(0, 0, 2));
            Assert.Equal(new[] { subNode }, Links(from));
            Assert.Equal(new[] { to, from }, Links(subNode));
            Assert.Contains(subNode, Links(to));
            Assert.DoesNotContain(from, Links(to));
        }
    }
}
