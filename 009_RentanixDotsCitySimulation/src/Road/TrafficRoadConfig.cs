/*
 * Blob of integer flag fields for route randomizing, spawning, spawn targets and linked nodes. A
 * component references the blob.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct TrafficRoadConfig
    {
        public int IsAvailableForRouteRandomizeSpawningFlags;
        public int IsAvailableForSpawnFlags;
        public int IsAvailableForSpawnTargetFlags;
        public int LinkedNodeFlags;
    }

    public struct TrafficRoadConfigReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<TrafficRoadConfig> Config;
    }
}
