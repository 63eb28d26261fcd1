// Stand-in for GraphNode (A* Pathfinding Project): a node with a position and links to other nodes.
using System;

namespace Pathfinding
{
    public abstract class GraphNode
    {
        public Int3 position;

        /// <summary>The links that leave this node.</summary>
        public Connection[] connections = new Connection[0];

        internal NavGraph graph;

        protected GraphNode(AstarPath astar)
        {
        }

        /// <summary>Links a to b with the given cost, and b to a too when two-way. An existing link is given the new cost.</summary>
        public static void Connect(GraphNode a, GraphNode b, uint cost, OffMeshLinks.Directionality directionality)
        {
            a.AddLink(b, cost);

            if (directionality == OffMeshLinks.Directionality.TwoWay)
            {
                b.AddLink(a, cost);
            }
        }

        /// <summary>Removes the links between a and b, both ways.</summary>
        public static void Disconnect(GraphNode a, GraphNode b)
        {
            a.connections = Array.FindAll(a.connections, c => c.node != b);
            b.connections = Array.FindAll(b.connections, c => c.node != a);
        }

        private void AddLink(GraphNode node, uint cost)
        {
            int index = Array.FindIndex(connections, c => c.node == node);

            if (index < 0)
            {
                index = connections.Length;
                Array.Resize(ref connections, index + 1);
            }

            connections[index] = new Connection { node = node, cost = cost };
        }
    }
}
