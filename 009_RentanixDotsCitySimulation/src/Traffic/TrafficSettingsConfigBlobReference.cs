/*
 * Settings blob; plain spawned cars take MaxCarSpeed, Acceleration and BrakePower from it.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficSettingsConfigBlobReference : IComponentData
    {
        public BlobAssetReference<TrafficSettingsConfigBlob> Reference;
    }
}
