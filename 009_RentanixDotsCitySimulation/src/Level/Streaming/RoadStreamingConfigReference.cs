using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    public struct RoadStreamingConfig
    {
        /// <summary>
        /// With streaming, road segments are baked into the scene sections of their segments;
        /// pedestrian nodes linking sections are matched by the hash of their NodeCellSize cell.
        /// </summary>
        public bool StreamingIsEnabled;
        public float NodeCellSize;
    }

    public struct RoadStreamingConfigReference : IComponentData
    {
        public BlobAssetReference<RoadStreamingConfig> Config;
    }
}
