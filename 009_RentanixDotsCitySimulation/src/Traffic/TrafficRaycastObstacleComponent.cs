using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficRaycastObstacleComponent : IComponentData
    {
        public bool HasObstacle;
        public bool IgnoreTarget;
    }
}
