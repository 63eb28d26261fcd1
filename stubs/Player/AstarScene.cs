// Stand-in for the Unity player: the A* part of the scene (the pathfinder with a point graph for
// pedestrians and one for cars, the graph objects that fill them, the two route services) and what a
// person sees of it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pathfinding;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.ThirdParty.Astar;

namespace DotsCity.Player
{
    public sealed class AstarScene
    {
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
