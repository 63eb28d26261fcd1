using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car's obstacle and why it has it. A car backing off (IgnoreType Avoidance or Collision)
    /// keeps naming its obstacle but is not held by it.
    /// </summary>
    public struct TrafficObstacleComponent : IComponentData
    {
        public Entity ObstacleEntity;
        public ObstacleType ObstacleType;
        public ApproachType ApproachType;
        public float ApproachSpeed;
        public IgnoreType IgnoreType;

        public bool HasObstacle => ObstacleEntity != Entity.Null && IgnoreType != IgnoreType.Avoidance && IgnoreType != IgnoreType.Collision;

        public static TrafficObstacleComponent GetDefault() => new TrafficObstacleComponent { ApproachSpeed = -1 };
    }
}
