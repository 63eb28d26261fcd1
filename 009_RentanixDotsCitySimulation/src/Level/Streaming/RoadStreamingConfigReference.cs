using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    public struct RoadStreamingConfig
    {
        public bool StreamingIsEnabled;

        /// <summary>
        /// Cell size of the grid that road nodes are put into sections by.
        /// </summary>
        public float NodeCellSize;
    }

    public struct RoadStreamingConfigReference : IComponentData
    {
        public BlobAssetReference<RoadStreamingConfig> Config;
    }
}
