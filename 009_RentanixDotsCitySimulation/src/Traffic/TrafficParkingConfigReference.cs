/*
 * Parking config blob; TrafficSwitchTargetNodeSystem passes it on, default when absent.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficParkingConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficParkingConfig> Config;
    }
}
