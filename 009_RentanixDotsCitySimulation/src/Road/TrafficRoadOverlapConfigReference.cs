/*
 * Blob config that picks a TrafficNodeCalculateOverlapSystem calculation method and a size
 * multiplier. A component references the blob.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct TrafficRoadOverlapConfig
    {
        public TrafficNodeCalculateOverlapSystem.CalculateMethod CalculateMethod;
        public float SizeMultiplier;
    }

    public struct TrafficRoadOverlapConfigReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<TrafficRoadOverlapConfig> Config;
    }
}
