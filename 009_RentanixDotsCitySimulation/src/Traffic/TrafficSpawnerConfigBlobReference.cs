/*
 * Holds MaxCarsCount and MinSpawnCarDistance; TrafficSpawnerSystem waits for it before updating.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficSpawnerConfigBlobReference : IComponentData
    {
        public BlobAssetReference<TrafficSpawnerConfigBlob> Reference;
    }
}
