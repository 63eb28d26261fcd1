/*
 * Component pointing at the NPC obstacle config blob for traffic cars.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficNpcObstacleConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficNpcObstacleConfig> Config;
    }
}
