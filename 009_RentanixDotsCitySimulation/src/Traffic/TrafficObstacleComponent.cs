using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficObstacleComponent : IComponentData
    {
        public Entity ObstacleEntity;
        public bool HasObstacle;
    }
}
