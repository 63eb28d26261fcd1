using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// One baked path of PathBlobDataGraph: what PathGraphSystem.Singleton.AddPath takes besides
    /// the two lane nodes, which the lane nodes' PathConnectionElement buffers name.
    /// </summary>
    public struct PathBlobData
    {
        public BlobArray<RouteNodeData> RouteNodes;
        public PathOptions Options;
        public int ParallelKey;
        public int LaneIndex;
    }
}
