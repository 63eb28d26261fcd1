/*
 * Component pointing at the traffic obstacle config blob asset.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficObstacleConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficObstacleConfig> Config;
    }
}
