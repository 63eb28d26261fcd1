// Stand-in for ABPath (A* Pathfinding Project): a path between two points, searched with A* over the graph nodes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    public class ABPath : Path
    {
        internal Vector3 startPoint;
        internal Vector3 endPoint;

        public static ABPath Construct(Vector3 start, Vector3 end, Action<Path> callback)
        {
            return new ABPath { startPoint = start, endPoint = end, callback = callback };
        }

        /// <summary>
        /// Finds the cheapest chain of links from the node nearest the start point to the node nearest the end
        /// point, through the graphs of nnConstraint only. The estimate of what is left is the straight distance
        /// times the lowest cost per unit of length of any link, which never overestimates whatever the costs
        /// measure, so the first path to reach the end is the cheapest.
        /// </summary>
        internal override void Calculate()
        {
            var graphs = new HashSet<NavGraph>();
            var nodes = new List<GraphNode>();
            var all = AstarPath.active.graphs;

            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] is PointGraph graph && nnConstraint.graphMask.Contains(i))
                {
                    graphs.Add(graph);
                    nodes.AddRange(graph.nodes);
                }
            }

            GraphNode start = Nearest(nodes, startPoint);
            GraphNode end = Nearest(nodes, endPoint);
            double rate = double.MaxValue;

            foreach (var node in nodes)
            {
                foreach (var link in node.connections)
                {
                    double length = Distance(node, (Vector3)link.node.position);
                    if (length > 0)
                    {
                        rate = Math.Min(rate, link.cost / length);
                    }
                }
            }

            rate = rate == double.MaxValue ? 0 : rate;
            var cost = new Dictionary<GraphNode, ulong>();
            var parent = new Dictionary<GraphNode, GraphNode>();
            var closed = new HashSet<GraphNode>();
            var open = new PriorityQueue<GraphNode, double>();

            if (start != null)
            {
                cost[start] = 0;
                open.Enqueue(start, 0);
            }

            while (open.TryDequeue(out var node, out _))
            {
                if (!closed.Add(node))
                {
                    continue;
                }

                if (node == end)
                {
                    for (var step = end; step != null; parent.TryGetValue(step, out step))
                    {
                        path.Insert(0, step);
                    }

                    return;
                }

                foreach (var link in node.connections)
                {
                    ulong linkCost = cost[node] + link.cost;

                    if (graphs.Contains(link.node.graph) && !closed.Contains(link.node) && (!cost.TryGetValue(link.node, out var known) || linkCost < known))
                    {
                        cost[link.node] = linkCost;
                        parent[link.node] = node;
                        open.Enqueue(link.node, linkCost + rate * Distance(link.node, (Vector3)end.position));
                    }
                }
            }

            error = true;
        }

        private static GraphNode Nearest(List<GraphNode> nodes, Vector3 point)
        {
            GraphNode nearest = null;
            double best = double.MaxValue;

            foreach (var node in nodes)
            {
                double distance = Distance(node, point);
                if (distance < best)
                {
                    best = distance;
                    nearest = node;
                }
            }

            return nearest;
        }

        private static double Distance(GraphNode node, Vector3 point)
        {
            return ((Vector3)node.position - point).magnitude;
        }
    }
}
