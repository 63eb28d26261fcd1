// Stand-in for the Unity player: a scene holding the project's runtime road objects, the raw road
// file they are fed from, and the print-out of the road network the world ends up with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Config.Road;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DotsCity.Player
{
    public static class RoadScene
    {
        /// <summary>
        /// The road objects of the scene, with the values the scene gives them.
        /// </summary>
        public static (RuntimeRawSceneManager generator, RuntimeRoadManagerCustom manager) Build(Action<RuntimeRawSceneManager> setup = null, bool withManager = true)
        {
            var manager = withManager ? CityPlayer.AddInactive<RuntimeRoadManagerCustom>("Runtime Road Manager", null) : null;
            var generator = CityPlayer.AddInactive<RuntimeRawSceneManager>("Runtime Raw Scene Manager", g =>
            {
                SetField(g, "lightStateContainer", ScriptableObject.CreateInstance<SharedLightStateContainer>());
                SetField(g, "objectPoolSize", 4096);
                SetField(g, "segmentPoolSize", 512);
                setup?.Invoke(g);
            });

            return (generator, manager);
        }

        /// <summary>
        /// Sets a serialized field of a scene object (its own or a base class's), as loading the scene does
        /// (an enum given by its index).
        /// </summary>
        public static void SetField(object target, string name, object value)
        {
            var type = target.GetType();
            while (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) == null)
            {
                type = type.BaseType;
            }

            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            field.SetValue(target, field.FieldType.IsEnum && value is int ? Enum.ToObject(field.FieldType, value) : value);
        }

        /// <summary>
        /// One polyline a line: the speed limit in m/s (0 for the default) and the waypoints as
        /// x,y,z; blank lines and lines starting with # are skipped. A line "lanes N" sets the
        /// generator's lane count, the lanes each road has in each direction (1 when not given). A line
        /// "parking X,Y,Z" or "idle X,Y,Z" marks the road node nearest the point as a parking or idle
        /// point (added to marks when given).
        /// </summary>
        public static List<RoadSceneUtils.RawPathData> Read(TextReader reader, out int laneCount, List<(TrafficNodeType type, Vector3 point)> marks = null)
        {
            var paths = new List<RoadSceneUtils.RawPathData>();
            string line;
            var lanes = 1;

            while ((line = reader.ReadLine()) != null)
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 0 || parts[0].StartsWith("#"))
                {
                    continue;
                }

                PlayerOptions.ParseLine(line, () =>
                {
                    if (parts[0] == "lanes" && parts.Length == 2)
                    {
                        lanes = int.Parse(parts[1], CultureInfo.InvariantCulture);
                        return true;
                    }

                    if ((parts[0] == "parking" || parts[0] == "idle") && parts.Length == 2)
                    {
                        marks?.Add((parts[0] == "parking" ? TrafficNodeType.ParkingPoint : TrafficNodeType.IdlePoint, Point(parts[1])));
                        return true;
                    }

                    var path = new RoadSceneUtils.RawPathData { SpeedLimit = float.Parse(parts[0], CultureInfo.InvariantCulture) };
                    path.Waypoints.AddRange(parts.Skip(1).Select(Point));

                    if (path.Waypoints.Count < 2)
                    {
                        throw new FormatException("a road needs a speed limit and at least two points");
                    }

                    paths.Add(path);
                    return true;
                });
            }

            laneCount = lanes;
            return paths;
        }

        /// <summary>A point x,y,z of an input file.</summary>
        public static Vector3 Point(string text)
        {
            return PlayerOptions.TryParsePoint(text, out var point) ? point : throw new FormatException($"'{text}' is not a point x,y,z");
        }

        /// <summary>
        /// The generator's roads, with the marked nodes given their type, handed to the road manager as
        /// the generator does.
        /// </summary>
        public static List<RuntimeSegmentCustom> CreateRoads(RuntimeRawSceneManager generator, List<RoadSceneUtils.RawPathData> paths, List<(TrafficNodeType type, Vector3 point)> marks)
        {
            var segments = (List<RuntimeSegmentCustom>)typeof(RuntimeRawSceneManager).GetMethod("CreateRoadsInternal", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(generator, new object[] { paths });
            Mark(segments, marks);
            RuntimeRoadManagerCustom.Instance.AddSegments(segments);
            return segments;
        }

        /// <summary>Gives the node nearest each mark (and the nodes of other segments at its place) the mark's type.</summary>
        public static void Mark(List<RuntimeSegmentCustom> segments, List<(TrafficNodeType type, Vector3 point)> marks)
        {
            var nodes = segments.SelectMany(s => s.Nodes).ToList();

            foreach (var (type, point) in marks ?? new List<(TrafficNodeType, Vector3)>())
            {
                var nearest = nodes.OrderBy(n => Vector3.Distance(n.Position, point)).First().Position;
                nodes.Where(n => Vector3.Distance(n.Position, nearest) < 0.5f).ToList().ForEach(n => n.NodeType = type);
            }
        }

        /// <summary>
        /// Packs the manager's network into a road network asset, loads it back, and replaces the
        /// network in the world with the loaded one.
        /// </summary>
        public static RoadNetworkAsset SaveAndReload(RuntimeRoadManagerCustom manager)
        {
            var asset = ScriptableObject.CreateInstance<RoadNetworkAsset>();
            var current = manager.Segments.ToList();
            asset.Pack(current);
            // The asset holds the packed nodes themselves, as saving would copy them; they are read
            // back before the removed segments go back to the pools.
            var loaded = asset.Unpack();
            manager.RemoveSegments(current);
            manager.AddSegments(loaded);
            return asset;
        }

        public static void Print(TextWriter output, RuntimeRoadManagerCustom manager, World world)
        {
            var entityManager = world.EntityManager;
            var graph = entityManager.CreateEntityQuery(ComponentType.ReadOnly<PathGraphSystem.Singleton>()).GetSingleton<PathGraphSystem.Singleton>();
            var segments = manager.Segments;
            int crossroads = segments.Count(s => s.Intersection);
            output.WriteLine($"Road network: {segments.Count} segments ({segments.Count - crossroads} roads, {crossroads} crossroads)");

            foreach (var segment in segments.OrderBy(s => s.CrossroadID))
            {
                var lights = manager.GetLightEntities(segment);
                output.WriteLine($"  {(segment.Intersection ? "crossroad" : "road")} {segment.CrossroadID} at {Format(segment.Position)}: {segment.NodeCount} traffic nodes, {segment.AllPaths.Count} paths, {segment.PedestrianNodes.Count} pedestrian nodes ({segment.Nodes.Sum(n => (n.CrosswalkNodeRight != null ? 1 : 0) + (n.CrosswalkNodeLeft != null ? 1 : 0))} at crosswalks), {lights.Count} light handlers");

                foreach (var node in segment.GetNodes())
                {
                    output.WriteLine($"    node {node.LocalNodeIndex} at {Format(node.Position)}: lanes {node.GetLaneCount(false)} out, {node.GetLaneCount(true)} in, light {node.LightIndex}, {node.NodeType}");
                }

                foreach (var path in segment.GetAllPaths())
                {
                    var data = graph.GetPathData(path.GlobalPathIndex);
                    output.WriteLine($"    path {path.GlobalPathIndex}: node {segment.Nodes.First(n => segment.HasLocalPathIndex(n, path.LocalPathIndex)).LocalNodeIndex} lane {path.SourceLaneIndex} -> node {path.ConnectedNodeIndex} lane {path.ConnectedLaneIndex}, {data.PathLength:0.0} m, {path.SpeedLimit * 3.6f:0} km/h");
                }

                foreach (var light in lights)
                {
                    var handler = entityManager.GetComponentData<LightHandlerComponent>(light);
                    var phases = entityManager.GetBuffer<LightHandlerStateElement>(light).AsNativeArray().ToArray().Select(p => $"{p.LightState} {p.Duration:0}s");
                    output.WriteLine($"    light {entityManager.GetComponentData<LightHandlerID>(light).Value}: cycle {handler.CycleDuration:0} s ({string.Join(", ", phases)})");
                }
            }

            int Count<T>() => entityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).CalculateEntityCount();
            int paths = 0;

            for (int i = 0; i < graph.allPaths.Length; i++)
            {
                paths += graph.GetPathData(i).PathIndex >= 0 ? 1 : 0;
            }

            output.WriteLine($"World: {Count<TrafficNodeComponent>()} traffic lane nodes, {paths} graph paths, {Count<NodeSettingsComponent>()} pedestrian nodes, {Count<LightHandlerComponent>()} light handlers");
        }

        private static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", v.x, v.y, v.z);
    }
}
