// Stand-in for the Unity player (and the editor's part before it): the --roads FILE --baked run. The
// road file is generated into segments as at run time, the segments are placed as the project's
// scene road objects in the entity sub-scene, which bakes them when it loads, and the network is
// printed from the baked entities.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.Hybrid.Baker.Road;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;
using Path = Rentanix.Gameplay.Road.Path;

namespace DotsCity.Player
{
    public static class BakedRoadScene
    {
        private const float SameNodeDistance = 0.05f;
        private const int FirstCrossroadId = 1000000;
        private const int CrossroadIdStep = 100;

        /// <summary>
        /// The road scene of the file under the sub-scene's content: the road and streaming settings
        /// and a segment object per generated segment; the first lit crossroad gets a traffic light per
        /// light handler.
        /// </summary>
        public static void BuildSubScene(SubScene subScene, List<RoadSceneUtils.RawPathData> roads, int laneCount = 1, List<(Rentanix.Gameplay.Road.TrafficNodeType, Vector3)> marks = null)
        {
            var content = subScene.Content;
            var segments = Generate(roads, laneCount);
            RoadScene.Mark(segments, marks);
            var config = new GameObject("Road Scene Config");
            config.transform.SetParent(content, false);
            config.AddComponent<RoadSceneConfigAuthoring>();
            config.AddComponent<StreamingLevelConfigAuthoring>().RoadScene = subScene;
            var trafficNodes = new List<TrafficNode>();
            var pedestrianNodes = new List<PedestrianNode>();

            for (int i = 0; i < segments.Count; i++)
            {
                Place(content, segments[i], FirstCrossroadId + i * CrossroadIdStep, trafficNodes, pedestrianNodes);
            }

            Merge(trafficNodes, (a, b) => { a.MergeNode = b; b.MergeNode = a; });
            Merge(pedestrianNodes, (a, b) => { a.MergeNode = b; b.MergeNode = a; });

            var litCrossroad = content.GetComponentsInChildren<TrafficLightCrossroad>(true).FirstOrDefault(c => c.LightHandlers.Count > 0);

            for (int i = 0; litCrossroad != null && i < litCrossroad.LightHandlers.Count; i++)
            {
                var light = new GameObject($"Traffic Light {i}").AddComponent<TrafficLightObject>();
                light.transform.SetParent(content, false);
                light.transform.position = litCrossroad.transform.position + new Vector3(i * 4, 0, 0);
                light.LightHandlerID = litCrossroad.UniqueID + i;
                var frame = TrafficLightConverterUtils.CreateFrame(light, 0);
                frame.Red = RoadSceneRun.Lamp(frame, "Red");
                frame.Yellow = RoadSceneRun.Lamp(frame, "Yellow");
                frame.Green = RoadSceneRun.Lamp(frame, "Green");
            }
        }

        /// <summary>
        /// The segments the scene's road generator makes of the raw roads, with no road manager to
        /// hand them to, as the editor's road tool uses it.
        /// </summary>
        private static List<RuntimeSegmentCustom> Generate(List<RoadSceneUtils.RawPathData> paths, int laneCount)
        {
            var (generator, _) = RoadScene.Build(g =>
            {
                RoadScene.SetField(g, "objectPoolSize", 0);
                RoadScene.SetField(g, "laneCount", laneCount);
            }, false);
            var segments = (List<RuntimeSegmentCustom>)typeof(RuntimeRawSceneManager).GetMethod("CreateRoadsInternal", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(generator, new object[] { paths });
            Object.Destroy(generator.gameObject);
            return segments;
        }

        private static void Place(Transform content, RuntimeSegmentCustom segment, int crossroadId, List<TrafficNode> allTrafficNodes, List<PedestrianNode> allPedestrianNodes)
        {
            var segmentObject = Child<RoadSegment>(content, $"{(segment.Intersection ? "Crossroad" : "Road")} {crossroadId}", segment.Position, Quaternion.identity);
            var crossroad = segmentObject.TrafficLightCrossroad;
            crossroad.UniqueID = crossroadId;
            var container = segment.TrafficLightEnabled ? segment.LightStateContainer : null;

            for (int i = 0; container != null && i < container.LightCount; i++)
            {
                var handler = Child<TrafficLightHandler>(segmentObject.transform, $"Light {i}", segment.Position, Quaternion.identity);
                handler.LightStates = new List<Rentanix.Gameplay.Road.LightStateInfo>(container.GetLightStates(i));
                crossroad.LightHandlers.Add(handler);
            }

            TrafficLightHandler Light(int index) => index >= 0 && index < crossroad.LightHandlers.Count ? crossroad.LightHandlers[index] : null;

            var pedestrianNodes = segment.PedestrianNodes.Select((data, i) =>
            {
                var node = Child<PedestrianNode>(segmentObject.transform, $"Pedestrian Node {i}", data.Position, Quaternion.identity);
                node.PedestrianNodeType = data.PedestrianNodeType;
                node.NodeShapeType = data.NodeShapeType;
                node.ChanceToSpawn = data.ChanceToSpawn;
                node.Weight = data.Weight;
                node.CustomAchieveDistance = data.CustomAchieveDistance;
                node.CanSpawnInView = data.CanSpawnInView;
                node.MaxPathWidth = data.Width;
                node.Height = data.Height;
                node.HasMovementRandomOffset = data.HasMovementRandomOffset;
                node.LightHandler = Light(data.LightIndex);
                return node;
            }).ToList();

            segmentObject.PedestrianNodes = pedestrianNodes;
            allPedestrianNodes.AddRange(pedestrianNodes);
            // Node data compare by their runtime ID, which only the road manager gives them.
            var nodeOf = new Dictionary<PedestrianNodeData, PedestrianNode>(ReferenceEqualityComparer.Instance);

            for (int i = 0; i < pedestrianNodes.Count; i++)
            {
                nodeOf[segment.PedestrianNodes[i]] = pedestrianNodes[i];
            }

            PedestrianNode Pedestrian(PedestrianNodeData data) => data != null && nodeOf.TryGetValue(data, out var node) ? node : null;

            foreach (var data in segment.PedestrianNodes)
            {
                var others = new List<PedestrianNodeData> { data.Next, data.Previous };
                others.AddRange(data.CustomConnectedNodes ?? new List<PedestrianNodeData>());

                foreach (var other in others.Select(Pedestrian).Where(o => o != null))
                {
                    Link(Pedestrian(data), other);
                }
            }

            var trafficNodes = segment.Nodes.Select(data =>
            {
                var node = Child<TrafficNode>(segmentObject.transform, $"Traffic Node {data.LocalNodeIndex}", data.Position, data.Rotation);
                node.TrafficNodeType = data.NodeType;
                node.LaneCount = data.LaneCount;
                node.LaneWidth = data.LaneWidth;
                node.DividerWidth = data.DividerWidth;
                node.LaneHandDirection = data.LaneHandDirection;
                node.IsOneWay = data.IsOneWay;
                node.IsEndOfOneWay = data.IsEndOfOneWay;
                node.ChanceToSpawn = data.ChanceToSpawn;
                node.Weight = data.Weight;
                node.CustomAchieveDistance = data.CustomAchieveDistance;
                node.TrafficLightCrossroad = crossroad;
                node.LightHandler = Light(data.LightIndex);
                node.CrosswalkNodeRight = Pedestrian(data.CrosswalkNodeRight);
                node.CrosswalkNodeLeft = Pedestrian(data.CrosswalkNodeLeft);

                if (node.CrosswalkNodeRight != null && node.CrosswalkNodeLeft != null)
                {
                    node.CrosswalkIndex = crossroadId + data.LocalNodeIndex;
                    node.CrosswalkNodeRight.ConnectedTrafficNode = node;
                    node.CrosswalkNodeLeft.ConnectedTrafficNode = node;
                    Link(node.CrosswalkNodeRight, node.CrosswalkNodeLeft);
                }

                return node;
            }).ToList();

            crossroad.TrafficNodes = trafficNodes;
            allTrafficNodes.AddRange(trafficNodes);

            foreach (var data in segment.GetNodes())
            {
                var node = trafficNodes[data.LocalNodeIndex];

                foreach (var pathData in segment.GetNodePaths(data))
                {
                    var path = Child<Path>(node.transform, $"Path {pathData.LocalPathIndex}", pathData.Waypoints[0], Quaternion.identity);
                    path.SourceLaneIndex = pathData.SourceLaneIndex;
                    path.ConnectedTrafficNode = trafficNodes[pathData.ConnectedNodeIndex];
                    path.ConnectedLaneIndex = pathData.ConnectedLaneIndex;
                    path.WayPoints = new List<Vector3>(pathData.Waypoints);
                    path.SpeedLimit = pathData.SpeedLimit;
                    path.TrafficGroup = pathData.TrafficGroup;
                    (pathData.External ? node.ExternalPaths : node.Paths).Add(path);
                }
            }

            // A crossroad's crosswalk lies across the paths that leave or reach its node.
            foreach (var node in segment.Intersection ? trafficNodes : new List<TrafficNode>())
            {
                var crossed = trafficNodes.SelectMany(n => n.Paths).Where(p => p.transform.parent == node.transform || p.ConnectedTrafficNode == node).ToList();

                foreach (var end in new[] { node.CrosswalkNodeRight, node.CrosswalkNodeLeft }.Where(e => e != null))
                {
                    end.gameObject.AddComponent<PedestrianCrosswalkNodeAuthoring>().paths = crossed;
                }
            }
        }

        private static void Link(PedestrianNode a, PedestrianNode b)
        {
            if (!a.DefaultConnectedPedestrianNodes.Contains(b)) a.DefaultConnectedPedestrianNodes.Add(b);
            if (!b.DefaultConnectedPedestrianNodes.Contains(a)) b.DefaultConnectedPedestrianNodes.Add(a);
        }

        /// <summary>Pairs of nodes of different segments lying on each other.</summary>
        private static void Merge<T>(List<T> nodes, System.Action<T, T> merge) where T : Component
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    if (nodes[i].transform.parent != nodes[j].transform.parent && Vector3.Distance(nodes[i].transform.position, nodes[j].transform.position) < SameNodeDistance)
                    {
                        merge(nodes[i], nodes[j]);
                    }
                }
            }
        }

        private static T Child<T>(Transform parent, string name, Vector3 position, Quaternion rotation) where T : Component
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.SetPositionAndRotation(position, rotation);
            return gameObject.AddComponent<T>();
        }

        /// <summary>
        /// The baked network: each segment with its lane nodes and the graph paths leaving them,
        /// its pedestrian nodes and light handlers; then the entity counts of the world.
        /// </summary>
        public static void Print(TextWriter output, World world)
        {
            var entityManager = world.EntityManager;
            var graph = entityManager.CreateEntityQuery(ComponentType.ReadOnly<PathGraphSystem.Singleton>()).GetSingleton<PathGraphSystem.Singleton>();
            var segments = entityManager.CreateEntityQuery(typeof(SegmentComponent), typeof(SegmentTrafficNodeData)).ToEntityArray(Allocator.Temp).ToArray();
            output.WriteLine($"Baked road network: {segments.Length} segments");

            foreach (var segment in segments)
            {
                var lanes = entityManager.GetBuffer<SegmentTrafficNodeData>(segment).AsNativeArray().ToArray().Select(n => n.Entity).Distinct().ToList();
                output.WriteLine($"  segment {segment.Index}: {lanes.Count} lane nodes");

                foreach (var lane in lanes)
                {
                    var node = entityManager.GetComponentData<TrafficNodeComponent>(lane);
                    var settings = entityManager.GetComponentData<TrafficNodeSettingsComponent>(lane);
                    var light = node.LightEntity != Entity.Null ? $", light {entityManager.GetComponentData<LightHandlerID>(node.LightEntity).Value}" : "";
                    output.WriteLine($"    lane node {lane.Index} at {entityManager.GetComponentData<Unity.Transforms.LocalTransform>(lane).Position}: lane {settings.LaneIndex} {(settings.LaneDirectionSide > 0 ? "out" : "in")}, crossroad {node.CrossRoadIndex}{light}");

                    foreach (var connection in entityManager.GetBuffer<PathConnectionElement>(lane).AsNativeArray())
                    {
                        var data = graph.GetPathData(connection.GlobalPathIndex);
                        output.WriteLine($"      path {connection.GlobalPathIndex} -> lane node {connection.ConnectedNodeEntity.Index}, {data.NodeCount} route nodes, {data.PathLength:0.0} m, {graph.GetConnectedPaths(connection.GlobalPathIndex).Length} next paths");
                    }
                }
            }

            foreach (var handler in entityManager.CreateEntityQuery(typeof(LightHandlerComponent), typeof(LightHandlerID)).ToEntityArray(Allocator.Temp))
            {
                var phases = entityManager.GetBuffer<LightHandlerStateElement>(handler).AsNativeArray().ToArray().Select(p => $"{p.LightState} {p.Duration:0}s");
                output.WriteLine($"  light {entityManager.GetComponentData<LightHandlerID>(handler).Value}: crossroad {entityManager.GetComponentData<LightHandlerComponent>(handler).CrossRoadIndex}, cycle {entityManager.GetComponentData<LightHandlerComponent>(handler).CycleDuration:0} s ({string.Join(", ", phases)})");
            }

            int Count<T>() => entityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).CalculateEntityCount();
            var crosswalks = entityManager.CreateEntityQuery(typeof(NodeLightSettingsComponent)).ToComponentDataArray<NodeLightSettingsComponent>(Allocator.Temp).ToArray().Count(n => n.CrosswalkIndex >= 0);
            output.WriteLine($"World: {Count<TrafficNodeComponent>()} traffic lane nodes, {graph.allPaths.Length} graph paths, {Count<NodeSettingsComponent>()} pedestrian nodes ({crosswalks} at crosswalks), {Count<LightHandlerComponent>()} light handlers");
        }
    }
}
