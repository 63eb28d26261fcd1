// Stand-in for the Unity player: the A* part of the scene (the pathfinder with a point graph for
// pedestrians and one for cars, the graph objects that fill them, the two route services) and what a
// person sees of it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pathfinding;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.ThirdParty.Astar;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DotsCity.Player
{
    public sealed class AstarScene
    {
        private TextWriter output;
        private World world;
        private float3? carTarget;
        private Entity car = Entity.Null;
        private Entity pedestrian = Entity.Null;

        public AstarPath Pathfinder { get; private set; }
        public AstarEntityGraphBase PedestrianGraph { get; private set; }
        public AstarEntityGraphBase TrafficGraph { get; private set; }
        public AstarPedestrianPathService PedestrianPaths { get; private set; }
        public AstarTrafficPathService TrafficPaths { get; private set; }

        /// <summary>
        /// The pathfinder, graphs built once from the baked road nodes (static) or kept in step with
        /// the runtime road segments of the road manager, and the route services on them.
        /// </summary>
        public static AstarScene Build(RuntimeRoadManagerCustom roadManager, bool baked)
        {
            var scene = new AstarScene();
            scene.Pathfinder = CityPlayer.AddInactive<AstarPath>("A*", astar => astar.graphs = new NavGraph[] { new PointGraph(), new PointGraph() });

            if (baked)
            {
                scene.PedestrianGraph = CityPlayer.AddInactive<AstarPedestrianStaticGraph>("A* Pedestrian Graph", null);
                scene.TrafficGraph = CityPlayer.AddInactive<AstarTrafficStaticGraph>("A* Traffic Graph", graph => RoadScene.SetField(graph, "localGraphIndex", 1));
            }
            else
            {
                var segments = CityPlayer.AddInactive<RuntimeRoadManager>("Runtime Road Segments", manager => RoadScene.SetField(manager, "roadManager", roadManager));
                scene.PedestrianGraph = CityPlayer.AddInactive<AstarPedestrianRuntimeGraphModifier>("A* Pedestrian Graph", graph => RoadScene.SetField(graph, "runtimeRoadManager", segments));
                scene.TrafficGraph = CityPlayer.AddInactive<AstarTrafficRuntimeGraphModifier>("A* Traffic Graph", graph =>
                {
                    RoadScene.SetField(graph, "runtimeRoadManager", segments);
                    RoadScene.SetField(graph, "localGraphIndex", 1);
                });
            }

            scene.PedestrianPaths = CityPlayer.AddInactive<AstarPedestrianPathService>("A* Pedestrian Path Service", service => RoadScene.SetField(service, "astarGraph", scene.PedestrianGraph));
            scene.TrafficPaths = CityPlayer.AddInactive<AstarTrafficPathService>("A* Traffic Path Service", service => RoadScene.SetField(service, "astarGraph", scene.TrafficGraph));
            return scene;
        }

        /// <summary>
        /// A game script: once the cars and pedestrians are out, the first car (with a target) is
        /// sent to the lane node nearest the target and the first pedestrian to the walkway node
        /// farthest from it, through the A* route services; their routes and statuses are printed.
        /// </summary>
        public void StartRoutes(TextWriter output, World world, float3? carTarget)
        {
            this.output = output;
            this.world = world;
            this.carTarget = carTarget;
            TrafficPaths.OnStatusUpdated += (entity, status) => OnStatusUpdated("car", entity, status);
            PedestrianPaths.OnStatusUpdated += (entity, status) => OnStatusUpdated("pedestrian", entity, status);
        }

        public void Frame()
        {
            if (world == null)
            {
                return;
            }

            var manager = world.EntityManager;

            if (car == Entity.Null && carTarget.HasValue && First(typeof(TrafficTag)) is Entity firstCar && firstCar != Entity.Null)
            {
                car = firstCar;
                var node = Nearest(typeof(TrafficNodeComponent), carTarget.Value);
                output.WriteLine($"[frame {Time.frameCount}] car {car.Index} sent over A* to lane node {node.Index}, nearest {(Vector3)carTarget.Value}");
                TrafficPaths.SetFollowPath(car, node);
            }

            if (pedestrian == Entity.Null && First(typeof(PedestrianMovementSettings)) is Entity firstPedestrian && firstPedestrian != Entity.Null)
            {
                pedestrian = firstPedestrian;
                var position = manager.GetComponentData<LocalTransform>(pedestrian).Position;
                var node = All(typeof(NodeSettingsComponent)).OrderByDescending(n => math.distance(manager.GetComponentData<LocalTransform>(n).Position, position)).First();
                output.WriteLine($"[frame {Time.frameCount}] pedestrian {pedestrian.Index} sent over A* to walkway node {node.Index} at {(Vector3)manager.GetComponentData<LocalTransform>(node).Position}");
                PedestrianPaths.SetFollowPath(pedestrian, node);
            }
        }

        private Entity[] All(System.Type type) => world.EntityManager.CreateEntityQuery(type).ToEntityArray(Allocator.Temp).ToArray();

        private Entity First(System.Type type) => All(type).OrderBy(e => e.Index).FirstOrDefault();

        private Entity Nearest(System.Type type, float3 point) =>
            All(type).OrderBy(n => math.distance(world.EntityManager.GetComponentData<LocalTransform>(n).Position, point)).First();

        private void OnStatusUpdated(string agent, Entity entity, PathStatus status)
        {
            output.WriteLine($"[frame {Time.frameCount}] {agent} {entity.Index} A* route: {status}");

            if (status == PathStatus.PathFound)
            {
                var nodes = agent == "car"
                    ? TrafficPaths.GetPathBuffer(entity).ToArray().Select(n => $"{n.TrafficNodeEntity.Index} {(Vector3)n.Position}{(n.PathKey >= 0 ? $" path {n.PathKey}" : "")}")
                    : PedestrianPaths.GetPathBuffer(entity).ToArray().Select(n => $"{n.Entity.Index} {(Vector3)world.EntityManager.GetComponentData<LocalTransform>(n.Entity).Position}");
                output.WriteLine("  route: " + string.Join(" -> ", nodes));
                // A car drives its route once found (its service's StartPath only reports Complete);
                // a pedestrian walks it once started.
                if (agent == "pedestrian") PedestrianPaths.StartPath(entity);
            }
        }

        public static List<GraphNode> Nodes(AstarEntityGraphBase graph)
        {
            var nodes = new List<GraphNode>();
            graph.PointGraph?.GetNodes(nodes.Add);
            return nodes;
        }

        public void Print(TextWriter output)
        {
            var pedestrianNodes = Nodes(PedestrianGraph);
            var trafficNodes = Nodes(TrafficGraph);
            output.WriteLine($"  A* graphs: pedestrians {pedestrianNodes.Count} nodes, {pedestrianNodes.Sum(n => n.connections.Length)} links; cars {trafficNodes.Count} nodes, {trafficNodes.Sum(n => n.connections.Length)} links");
        }
    }
}
