// Stand-in for PointNode (A* Pathfinding Project): a node of a PointGraph.
namespace Pathfinding
{
    public class PointNode : GraphNode
    {
        public PointNode(AstarPath astar) : base(astar)
        {
        }
    }
}
