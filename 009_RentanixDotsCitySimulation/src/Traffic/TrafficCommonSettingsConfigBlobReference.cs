/*
 * Singleton holding the common settings blob; TrafficEnableRaycastSystem reads DetectObstacleMode
 * from it.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficCommonSettingsConfigBlobReference : IComponentData
    {
        public BlobAssetReference<TrafficCommonSettingsConfigBlob> Reference;
    }
}
