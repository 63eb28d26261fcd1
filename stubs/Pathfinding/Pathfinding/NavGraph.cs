// Stand-in for NavGraph (A* Pathfinding Project): a graph in AstarPath.active.graphs.
using System;

namespace Pathfinding
{
    public abstract class NavGraph
    {
        internal int graphIndex => Array.IndexOf(AstarPath.active.graphs, this);
    }
}
