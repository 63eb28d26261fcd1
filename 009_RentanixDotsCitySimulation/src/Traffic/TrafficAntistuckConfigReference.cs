/*
 * Component pointing an entity at a shared TrafficAntistuckConfig blob.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficAntistuckConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficAntistuckConfig> Config;
    }
}
