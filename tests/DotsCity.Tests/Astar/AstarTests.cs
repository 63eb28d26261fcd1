/*
 * Checks that the A* point graphs for walkways and lanes mirror the road node entities and their
 * connection buffers, for baked roads and for runtime segments, and that the path services route a
 * pedestrian and a car over those graphs. Each test builds a CityWorld, adds scene objects and an
 * AstarScene, and advances frames before asserting, because graphs, paths and statuses only exist
 * after systems have run. Graph links are compared as sets of directed entity pairs, so order and
 * duplicate connections don't matter. Path requests are observed through OnStatusUpdated, and the
 * tests assert the exact sequence of statuses each request produces.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Pathfinding;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.DotsCity.ThirdParty.Astar;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using Xunit;
using static DotsCity.Tests.Pedestrian.PedestrianTests;

namespace DotsCity.Tests.Astar
{
    public class AstarTests
    {
        private static List<GraphNode> Nodes(AstarEntityGraphBase graph) => AstarScene.Nodes(graph);

        /// <summary>
        /// Two crossing roads are baked from a subscene: one runs along x at z = 10 and the other
        /// along z at x = 10, and they meet at (10, 0, 10). With no road manager, the graphs can
        /// only come from the baked entities. Two frames let the graphs build before node counts
        /// and link sets are checked against the NodeSettingsComponent and TrafficNodeComponent
        /// entities. The NotEmpty checks stop the set comparisons from passing on two empty sets.
        /// </summary>
        [Fact]
        public void TheStaticGraphsAreBuiltFromTheBakedRoadNodesWithALinkPerConnection()
        {
            using var city = new CityWorld();
            CityWorld.Add<SubScene>("EntitySubScene", subScene => BakedRoadScene.BuildSubScene(subScene, RoadGenerationTests.Roads(
                new[] { new UnityEngine.Vector3(-90, 0, 10), new UnityEngine.Vector3(110, 0, 10) },
                new[] { new UnityEngine.Vector3(10, 0, -90), new UnityEngine.Vector3(10, 0, 110) })));
            var astar = AstarScene.Build(null, true);
            city.Frames(2);

            Assert.Equal(All<NodeSettingsComponent>(city).Length, Nodes(astar.PedestrianGraph).Count);
            Assert.NotEmpty(WalkwayLinks(city));
            Assert.Equal(WalkwayLinks(city), Links(astar.PedestrianGraph));
            var lanes = All<TrafficNodeComponent>(city);
            Assert.Equal(lanes.Length, Nodes(astar.TrafficGraph).Count);
            Assert.NotEmpty(LaneLinks(city));
            Assert.Equal(LaneLinks(city), Links(astar.TrafficGraph));
            // One node is also checked for position. Both sides are cast to UnityEngine.Vector3 so
            // Assert.Equal compares values of one type, and it uses Equals, which is exact, not
            // the epsilon-based ==.
            var node = Nodes(astar.TrafficGraph).First();
            Assert.Equal((UnityEngine.Vector3)city.EntityManager.GetComponentData<LocalTransform>(astar.TrafficGraph.GetEntity(node)).Position, (UnityEngine.Vector3)node.position);
        }

        /// <summary>
        /// Each graph connection becomes a directed (from, to) pair of entities, so a two-way link
        /// shows up as two pairs.
        /// </summary>
        private static HashSet<(Entity, Entity)> Links(AstarEntityGraphBase graph) =>
            Nodes(graph).SelectMany(a => a.connections.Select(c => (graph.GetEntity(a), graph.GetEntity(c.node)))).ToHashSet();

        /// <summary>
        /// Walkway links are read from each node's NodeConnectionDataElement buffer, in the same
        /// (node, connected) direction that Links uses.
        /// </summary>
        private static HashSet<(Entity, Entity)> WalkwayLinks(CityWorld city) =>
            All<NodeSettingsComponent>(city).SelectMany(n => city.EntityManager.GetBuffer<NodeConnectionDataElement>(n).ToArray().Select(c => (n, c.ConnectedEntity))).ToHashSet();

        /// <summary>
        /// The GlobalPathIndex is dropped, so two paths joining the same pair of nodes collapse
        /// into one pair in the set.
        /// </summary>
        private static HashSet<(Entity, Entity)> LaneLinks(CityWorld city) =>
            All<TrafficNodeComponent>(city).SelectMany(n => city.EntityManager.GetBuffer<PathConnectionElement>(n).ToArray().Select(c => (n, c.ConnectedNodeEntity))).ToHashSet();

        /// <summary>
        /// The runtime graphs are fed by the road manager, and each created segment must raise
        /// OnGraphChanged once. So after three frames the change count equals the segment count,
        /// and removing one segment adds exactly one more change. After each change, node counts
        /// and link sets must still match the ECS entities.
        /// </summary>
        [Fact]
        public void TheRuntimeGraphsFollowTheSegmentsAddedAndRemoved()
        {
            using var city = new CityWorld();
            var (generator, roadManager) = RoadScene.Build();
            var astar = AstarScene.Build(roadManager, false);
            var (pedestrianGraph, trafficGraph) = (astar.PedestrianGraph, (AstarTrafficRuntimeGraphModifier)astar.TrafficGraph);
            var sceneRoads = UnityEngine.Object.FindObjectOfType<RuntimeRoadManager>();
            int changes = 0;
            trafficGraph.OnGraphChanged += () => changes++;
            var segments = generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);

            Assert.Equal(segments.Count, changes);
            Assert.Equal(All<NodeSettingsComponent>(city).Length, Nodes(pedestrianGraph).Count);
            Assert.Equal(WalkwayLinks(city), Links(pedestrianGraph));
            Assert.Equal(All<TrafficNodeComponent>(city).Length, Nodes(trafficGraph).Count);
            Assert.Equal(LaneLinks(city), Links(trafficGraph));

            // The west arm is picked by its first node at (-90, 0, 10). Vector3 == allows a small
            // epsilon, and Single throws if no segment, or more than one, starts there.
            var west = segments.Single(s => s.GetNode(0).Position == new UnityEngine.Vector3(-90, 0, 10));
            var westScene = sceneRoads.Segments.Single(s => s.crossroadData.ContainsValue(west));
            // Before the removal, its scene segment must have traffic and pedestrian nodes with a
            // MergeNode, so removing it covers merged nodes and not only plain ones.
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
    
        /// <summary>The test roads with the A* scene of the Player on their runtime segments, and the pedestrian simulation
        /// with a pedestrian spawned at the walkway node nearest (-30, 0, 10).</summary>
        private static (CityWorld city, AstarScene astar, RuntimeRoadManagerCustom roads, List<Rentanix.DotsCity.RuntimeRoad.Custom.RuntimeSegmentCustom> segments, Entity pedestrian) PedestrianCity()
        {
            // The world is returned undisposed; each caller takes ownership of it with a using
            // declaration.
            var city = new CityWorld();
            // MinPedestrianCount is zero, and the Single at the end requires the pedestrian
            // spawned below to be the only one.
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p => p.MinPedestrianCount = 0);
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            var (generator, roadManager) = RoadScene.Build();
            var astar = AstarScene.Build(roadManager, false);
            var segments = generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);
            // The spawn service is added only after the roads have had three frames, and one frame
            // passes before its Instance is used.
            CityWorld.Add<PedestrianSpawnService>("Pedestrian Spawn Service");
            city.Frames(1);
            PedestrianSpawnService.Instance.Spawn(NodeNear(city, new float3(-30, 0, 10)));
            city.Frames(2);
            return (city, astar, roadManager, segments, All<PedestrianMovementSettings>(city).Single());
        }

        /// <summary>
        /// Returns the walkway node closest to point. Ties go to query order, and First throws when
        /// there are no nodes.
        /// </summary>
        private static Entity NodeNear(CityWorld city, float3 point) =>
            All<NodeSettingsComponent>(city).OrderBy(n => math.distance(city.EntityManager.GetComponentData<LocalTransform>(n).Position, point)).First();

        /// <summary>
        /// The pedestrian asks for a path to the walkway node nearest (10, 0, 70), and four frames
        /// must yield exactly Running then PathFound. The route must end at the target and step
        /// only between connected nodes. It must also start at the DestinationNode the pedestrian
        /// is already heading for.
        /// </summary>
        [Fact]
        public void APedestrianIsRoutedToANodeOverTheGraphAndReroutedWhenTheGraphChanges()
        {
            var (city, astar, roads, segments, pedestrian) = PedestrianCity();
            using var _ = city;
            var target = NodeNear(city, new float3(10, 0, 70));
            var statuses = new List<PathStatus>();
            astar.PedestrianPaths.OnStatusUpdated += (entity, status) => statuses.Add(status);

            astar.PedestrianPaths.SetFollowPath(pedestrian, target);
            city.Frames(4);

            Assert.Equal(new[] { PathStatus.Running, PathStatus.PathFound }, statuses);
            var route = astar.PedestrianPaths.GetPathBuffer(pedestrian).ToArray().Select(n => n.Entity).ToArray();
            Assert.Equal(target, route[^1]);
            Assert.All(route.Zip(route.Skip(1)), step => Assert.True(PedestrianNodeEntityUtils.IsConnectedTo(city.EntityManager, step.First, step.Second)));
            Assert.Equal(route[0], city.EntityManager.GetComponentData<DestinationComponent>(pedestrian).DestinationNode);

            // The removed segment lies beyond x = 300. The repath it triggers must report a second
            // Running, PathFound pair and give an identical route, so the route never used that
            // segment.
            roads.RemoveSegment(segments.First(s => s.Position.x > 300));
            city.Frames(4);

            Assert.Equal(new[] { PathStatus.Running, PathStatus.PathFound, PathStatus.Running, PathStatus.PathFound }, statuses);
            Assert.Equal(route, astar.PedestrianPaths.GetPathBuffer(pedestrian).ToArray().Select(n => n.Entity).ToArray());
        }
    
        /// <summary>
        /// One car and some pedestrians run on the test city with a lane-change config. In the same
        /// frame, the car gets a lane path to the node nearest (13, 0, 90) and a pedestrian gets a
        /// walkway path. Pedestrian statuses are recorded with their entity, so the test can show
        /// that only that pedestrian reported on its service.
        /// </summary>
        [Fact]
        public void ACarIsRoutedOverTheLaneGraphFromTheNodeItHeadsToDrivesItAndReportsItsStatusesToItsService()
        {
            using var traffic = new Traffic.TrafficTests.TrafficCity(1, RoadGenerationTests.City(), pedestrians: true, configs: go => go.AddComponent<TrafficChangeLaneConfigAuthoring>());
            var astar = AstarScene.Build(traffic.Manager, false);
            // Waits until a pedestrian exists, because the one used below is taken with First.
            RoadGenerationTests.FramesUntil(traffic.City, () => All<PedestrianMovementSettings>(traffic.City).Length > 0);
            var car = traffic.Cars.Single();
            var pedestrian = All<PedestrianMovementSettings>(traffic.City).First();
            var manager = traffic.City.EntityManager;
            var target = All<TrafficNodeComponent>(traffic.City).OrderBy(n => math.distance(manager.GetComponentData<LocalTransform>(n).Position, new float3(13, 0, 90))).First();
            var statuses = new List<PathStatus>();
            var pedestrianStatuses = new List<(Entity, PathStatus)>();
            astar.TrafficPaths.OnStatusUpdated += (entity, status) => statuses.Add(status);
            astar.PedestrianPaths.OnStatusUpdated += (entity, status) => pedestrianStatuses.Add((entity, status));

            astar.TrafficPaths.SetFollowPath(car, target);
            astar.PedestrianPaths.SetFollowPath(pedestrian, NodeNear(traffic.City, new float3(10, 0, 70)));
            traffic.City.Frames(4);

            Assert.Equal(new[] { (pedestrian, PathStatus.Running), (pedestrian, PathStatus.PathFound) }, pedestrianStatuses);
            Assert.Equal(new[] { PathStatus.Running, PathStatus.PathFound }, statuses);
            // Each route element pairs a lane node with the PathKey of the path leaving it toward
            // the next element; the last element has no such path, hence -1. For example, nodes A,
            // B, C with keys 5, 8, -1 require A's buffer to hold path 5 to B and B's buffer to
            // hold path 8 to C.
            var route = astar.TrafficPaths.GetPathBuffer(car).ToArray();
            var destination = traffic.Get<TrafficDestinationComponent>(car);
            Assert.Equal(destination.DestinationNode, route[0].TrafficNodeEntity);
            Assert.Equal(target, route[^1].TrafficNodeEntity);
            Assert.Equal(-1, route[^1].PathKey);
            Assert.All(route.Zip(route.Skip(1)), step => Assert.Contains(new PathConnectionElement { GlobalPathIndex = step.First.PathKey, ConnectedNodeEntity = step.Second.TrafficNodeEntity }, manager.GetBuffer<PathConnectionElement>(step.First.TrafficNodeEntity).ToArray()));
            // The route is also written onto the car: its fixed route length, plus the node and
            // path index that come after its current destination.
            Assert.Equal(route.Length, traffic.Get<TrafficFixedRouteComponent>(car).RouteLength);
            Assert.Equal(route[1].TrafficNodeEntity, destination.NextDestinationNode);
            Assert.Equal(route[0].PathKey, destination.NextGlobalPathIndex);

            // The car then drives the route's paths node by node and stops at its last node.
            var paths = new List<int>();

            // Steps at most 3000 frames of 1/30 s (100 simulated seconds) until a third status
            // arrives. Each new CurrentGlobalPathIndex is logged once.
            for (int frame = 0; frame < 3000 && statuses.Count < 3; frame++)
            {
                traffic.City.Frames(1, 1f / 30f);
                var path = traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
                if (paths.Count == 0 || paths[^1] != path) paths.Add(path);
            }

            Assert.Equal(new[] { PathStatus.Running, PathStatus.PathFound, PathStatus.Complete }, statuses);
            // The first logged path is the one the car was on before it reached route[0], so it is
            // skipped. The rest must be the route's keys without the final -1 (5, 8 in the example
            // above), and the car must stop within 1 unit of the last node.
            Assert.Equal(route.SkipLast(1).Select(n => n.PathKey), paths.Skip(1));
            Assert.True(math.distance(route[^1].Position, traffic.Get<LocalTransform>(car).Position) < 1f);
        }
    
        /// <summary>
        /// A node near (350, 0, 3) cannot be reached over the walkway graph, so the request must
        /// end in TargetIsNotFound right after Running. A later pair of requests must report only
        /// once.
        /// </summary>
        [Fact]
        public void AnUnreachableTargetReportsItsErrorAndACancelledRequestReportsNothing()
        {
            var (city, astar, _, _, pedestrian) = PedestrianCity();
            using var _ = city;
            var statuses = new List<PathStatus>();
            astar.PedestrianPaths.OnStatusUpdated += (entity, status) => statuses.Add(status);

            astar.PedestrianPaths.SetFollowPath(pedestrian, NodeNear(city, new float3(350, 0, 3)));
            city.Frames(4);
            Assert.Equal(new[] { PathStatus.Running, PathStatus.TargetIsNotFound }, statuses);

            // With no route it walks to the node it was heading for, where it is reported Complete once.
            city.Frames(300, 0.1f);
            Assert.Equal(new[] { PathStatus.Running, PathStatus.TargetIsNotFound, PathStatus.Complete }, statuses);

            // The second request cancels the first before the pathfinder answers it.
            statuses.Clear();
            // Both requests fall between the same two frames. Exactly one Running, PathFound pair
            // may follow, and the path buffer must end at the second target.
            var first = NodeNear(city, new float3(10, 0, 70));
            var second = NodeNear(city, new float3(10, 0, -70));
            astar.PedestrianPaths.SetFollowPath(pedestrian, first);
            astar.PedestrianPaths.SetFollowPath(pedestrian, second);
            city.Frames(4);
            Assert.Equal(new[] { PathStatus.Running, PathStatus.PathFound }, statuses);
            Assert.Equal(second, astar.PedestrianPaths.GetPathBuffer(pedestrian)[^1].Entity);
        }
    
        /// <summary>
        /// An A* car prefab is baked through TrafficSettings.CarPrefabs in a subscene. Straight
        /// after loading, the prefab must carry ManagedStateInit, an AutoRepathPolicy set to Never,
        /// a DestinationPoint, an AgentMovementPlane and TrafficFixedRouteTag. Three frames later,
        /// ManagedStateInit must be gone and a ManagedState must be set.
        /// </summary>
        [Fact]
        public void AnAgentPrefabIsBakedWithItsAstarComponentsAndGivenItsManagedState()
        {
            using var city = new CityWorld();
            // The agent sits under an inactive parent, so the GameObject itself is inactive in the
            // hierarchy.
            var prefabs = new UnityEngine.GameObject("Prefabs");
            prefabs.SetActive(false);
            var agent = new UnityEngine.GameObject("A* Car");
            agent.transform.SetParent(prefabs.transform, false);
            agent.AddComponent<AstarAgentAuthoring>();
            agent.AddComponent<TrafficPathfindingAuthoring>();
            CityWorld.Add<SubScene>("EntitySubScene", subScene =>
            {
                TrafficScene.BuildSubScene(subScene.Content, 0);
                subScene.Content.GetComponentsInChildren<TrafficSettings>(true)[0].CarPrefabs.Add(agent);
            });
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            CityWorld.Add<AstarPath>("A*", astar => astar.graphs = new NavGraph[] { new PointGraph(), new PointGraph() });
            var graph = CityWorld.Add<AstarTrafficStaticGraph>("Traffic Graph");
            CityWorld.Add<AstarTrafficPathService>("A* Traffic Path Service", service =>
            {
                // Private fields are set by reflection: structural changes are turned off, and the
                // service is pointed at the traffic graph added above.
                RoadScene.SetField(service, "allowStructuralChanges", false);
                RoadScene.SetField(service, "astarGraph", graph);
            });

            var manager = city.EntityManager;
            // IncludePrefab is needed because entity queries skip Prefab entities by default.
            // Single requires exactly one such prefab.
            var prefab = manager.CreateEntityQuery(new EntityQueryBuilder(Allocator.Temp).WithAll<Pathfinding.ECS.AutoRepathPolicy, Prefab>().WithOptions(EntityQueryOptions.IncludePrefab)).ToEntityArray(Allocator.Temp).ToArray().Single();
            Assert.True(manager.HasComponent<ManagedStateInit>(prefab));
            Assert.Equal(Pathfinding.AutoRepathPolicy.Mode.Never, manager.GetComponentData<Pathfinding.ECS.AutoRepathPolicy>(prefab).mode);
            Assert.True(manager.HasComponent<Pathfinding.ECS.DestinationPoint>(prefab));
            Assert.True(manager.HasComponent<Pathfinding.ECS.AgentMovementPlane>(prefab));
            Assert.True(manager.HasComponent<TrafficFixedRouteTag>(prefab));

            city.Frames(3);

            Assert.False(manager.HasComponent<ManagedStateInit>(prefab));
            Assert.NotNull(manager.GetComponentData<Pathfinding.ECS.ManagedState>(prefab));
        }
    }
}
