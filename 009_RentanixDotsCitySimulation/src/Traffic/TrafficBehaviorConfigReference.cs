/*
 * Component pointing an entity at a shared TrafficBehaviorConfigArray blob from the
 * Traffic.Systems namespace.
 */
using Rentanix.DotsCity.Simulation.Traffic.Systems;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficBehaviorConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficBehaviorConfigArray> Config;
    }
}
