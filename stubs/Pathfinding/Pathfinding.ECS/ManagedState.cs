// Stand-in for ManagedState (A* Pathfinding Project): an agent's path settings, its pending request and its path.
using Unity.Entities;

namespace Pathfinding.ECS
{
    public class ManagedState : IComponentData
    {
        public PathRequestSettings pathfindingSettings = new PathRequestSettings { graphMask = GraphMask.everything };

        private Path pendingPath;
        private Path currentPath;

        /// <summary>Cancels the agent's pending request, heads it for the end of the path and requests it from AstarPath.active.</summary>
        public static void SetPath(Path path, ManagedState state, ref AgentMovementPlane movementPlane, ref DestinationPoint destination)
        {
            state.CancelCurrentPathRequest();
            state.pendingPath = path;
            path.owner = state;

            if (path is ABPath abPath)
            {
                destination.destination = abPath.endPoint;
            }

            AstarPath.StartPath(path);
        }

        public void ClearPath()
        {
            currentPath = null;
        }

        /// <summary>The pending request is dropped: it is not calculated and its callback is not called.</summary>
        public void CancelCurrentPathRequest()
        {
            if (pendingPath != null)
            {
                pendingPath.canceled = true;
                pendingPath = null;
            }
        }

        internal void PathCompleted(Path path)
        {
            if (pendingPath == path)
            {
                pendingPath = null;
                currentPath = path.error ? currentPath : path;
            }
        }
    }
}
