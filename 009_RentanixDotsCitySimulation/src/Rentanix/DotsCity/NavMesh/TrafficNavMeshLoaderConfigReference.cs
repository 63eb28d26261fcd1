using Unity.Entities;

namespace Rentanix.DotsCity.NavMesh
{
    public struct TrafficNavMeshLoaderConfig
    {
        /// <summary>
        /// Least time in seconds between two obstacle loads of one vehicle.
        /// </summary>
        public float LoadFrequency;

        /// <summary>
        /// Added to the obstacle's width and length.
        /// </summary>
        public float SizeOffset;

        public bool LoadOnlyInView;
    }

    public struct TrafficNavMeshLoaderConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficNavMeshLoaderConfig> Config;
    }
}
