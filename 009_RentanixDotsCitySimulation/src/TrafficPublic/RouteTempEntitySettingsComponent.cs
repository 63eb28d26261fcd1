using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// A vehicle to spawn on a public route: the route, the route node it starts at and whether it spawns in view of the camera.
    /// </summary>
    public struct RouteTempEntitySettingsComponent : IComponentData
    {
        public Entity RouteEntity;
        public int RouteNodeIndex;
        public bool IgnoreCamera;
    }
}
