// Stand-in for GraphMask (A* Pathfinding Project): a set of graphs, one bit per index in AstarPath.active.graphs.
namespace Pathfinding
{
    public struct GraphMask
    {
        internal static readonly GraphMask everything = new GraphMask(-1);

        private readonly int value;

        private GraphMask(int value)
        {
            this.value = value;
        }

        public static GraphMask FromGraph(NavGraph graph)
        {
            return new GraphMask(1 << graph.graphIndex);
        }

        internal bool Contains(int graphIndex)
        {
            return graphIndex >= 0 && (value >> graphIndex & 1) != 0;
        }
    }
}
