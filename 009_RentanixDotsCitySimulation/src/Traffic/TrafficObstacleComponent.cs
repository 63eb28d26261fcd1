using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficObstacleComponent : IComponentData
    {
        public Entity ObstacleEntity;
        public ObstacleType ObstacleType;
        public ApproachType ApproachType;
        public float ApproachSpeed;
        public IgnoreType IgnoreType;

        public bool HasObstacle => ObstacleEntity != Entity.Null;

        public static TrafficObstacleComponent GetDefault() => new TrafficObstacleComponent { ApproachSpeed = -1 };
    }
}
