// Stand-in for Connection (A* Pathfinding Project): a link to another node and what it costs to take.
namespace Pathfinding
{
    public struct Connection
    {
        public GraphNode node;
        public uint cost;
    }
}
