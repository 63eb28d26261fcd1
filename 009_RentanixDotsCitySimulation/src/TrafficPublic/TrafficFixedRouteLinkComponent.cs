using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// The route of a public vehicle; stays when the vehicle is destroyed until TrafficPublicRouteCleanerSystem frees its place on the route.
    /// </summary>
    public struct TrafficFixedRouteLinkComponent : IComponentData, ICleanupComponentData
    {
        public Entity RouteEntity;
    }
}
