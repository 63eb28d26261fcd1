using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficNpcObstacleComponent : IComponentData
    {
        public bool HasObstacle;
    }
}
