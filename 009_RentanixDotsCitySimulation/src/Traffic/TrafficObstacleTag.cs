using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled on an entity that cars go round (the advanced avoidance): the player, or a car stuck
    /// against another.
    /// </summary>
    public struct TrafficObstacleTag : IComponentData, IEnableableComponent
    {
        public TrafficObstacleType ObstacleType;
    }
}
