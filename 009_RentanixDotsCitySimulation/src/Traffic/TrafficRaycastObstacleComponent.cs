using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// What the car's cast ahead hit: the entity and its distance in metres; HasObstacle when that
    /// is within the kept distance. IgnoreTarget: the hit does not stop the car. ColliderInstanceID: the
    /// collider a hybrid car's PhysX cast hit (TrafficMonoRaycastObstacleSystem), whose entity
    /// TrafficMonoRaycastTargetSetterSystem finds. RaycastDirFlags: the side a car going round an obstacle
    /// also looks to.
    /// </summary>
    public struct TrafficRaycastObstacleComponent : IComponentData
    {
        public bool HasObstacle;
        public bool IgnoreTarget;
        public Entity ObstacleEntity;
        public float Distance;
        public int ColliderInstanceID;
        public RaycastDirFlags RaycastDirFlags;
    }
}
