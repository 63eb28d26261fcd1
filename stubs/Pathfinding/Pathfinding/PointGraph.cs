// Stand-in for PointGraph (A* Pathfinding Project): a graph of free-standing nodes joined by explicit links.
using System;
using System.Collections.Generic;

namespace Pathfinding
{
    public class PointGraph : NavGraph
    {
        internal readonly List<GraphNode> nodes = new List<GraphNode>();

        /// <summary>Calls the action with each node of the graph (the player's graph print-out uses it).</summary>
        public void GetNodes(Action<GraphNode> action)
        {
            nodes.ForEach(action);
        }

        public T AddNode<T>(T node, Int3 position) where T : PointNode
        {
            node.position = position;
            node.graph = this;
            nodes.Add(node);
            return node;
        }

        /// <summary>Takes the node out of the graph with every link from or to it.</summary>
        public void RemoveNode(PointNode node)
        {
            nodes.Remove(node);
            node.graph = null;
            node.connections = new Connection[0];

            foreach (var other in nodes)
            {
                other.connections = Array.FindAll(other.connections, c => c.node != node);
            }
        }
    }
}
