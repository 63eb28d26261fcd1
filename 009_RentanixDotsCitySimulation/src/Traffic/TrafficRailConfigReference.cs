/*
 * Component pointing at the traffic rail config blob asset.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficRailConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficRailConfig> Config;
    }
}
