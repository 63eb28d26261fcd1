using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic.Obstacle
{
    /// <summary>
    /// A car changing lane, hashed by the path it changes to: the point it heads for there, its
    /// distance to the path end, the path it comes from and its obstacle.
    /// </summary>
    public struct CarChangeLaneEntityComponent
    {
        public Entity Entity;
        public float3 Destination;
        public float DistanceToEnd;
        public int SourcePathIndex;
        public Entity ObstacleEntity;
    }
}
