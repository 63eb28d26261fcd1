using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Since when (StartTime) the car has been held at the lane node CachedEntity, and by what
    /// kind of obstacle.
    /// </summary>
    public struct TrafficAtLightData : IComponentData
    {
        public Entity CachedEntity;
        public ObstacleType CachedObstacleType;
        public float StartTime;
    }
}
