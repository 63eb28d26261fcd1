/*
 * Component pointing an entity at a shared TrafficDestinationConfig blob.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficDestinationConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficDestinationConfig> Config;
    }
}
