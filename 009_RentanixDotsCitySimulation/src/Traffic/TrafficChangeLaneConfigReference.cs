/*
 * Singleton holding the TrafficChangeLaneConfig blob; TrafficChangeLaneSystem requires it before
 * it updates.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficChangeLaneConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficChangeLaneConfig> Config;
    }
}
