// Stand-in for Path (A* Pathfinding Project): a path request and, once AstarPath has answered it, its result.
using System;
using System.Collections.Generic;
using Pathfinding.ECS;

namespace Pathfinding
{
    public abstract class Path
    {
        /// <summary>The nodes from the start to the end, once found.</summary>
        public List<GraphNode> path = new List<GraphNode>();

        /// <summary>True when no path was found.</summary>
        public bool error;

        /// <summary>Called when the path has been calculated, with error set or path filled.</summary>
        public Action<Path> callback;

        public NNConstraint nnConstraint = new NNConstraint();

        internal bool canceled;
        internal ManagedState owner;

        public void UseSettings(PathRequestSettings settings)
        {
            nnConstraint.graphMask = settings.graphMask;
        }

        internal abstract void Calculate();
    }
}
