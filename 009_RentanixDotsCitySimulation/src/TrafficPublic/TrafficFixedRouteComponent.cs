using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// Where the car is on its fixed route: the entity holding the FixedRouteNodeElement buffer,
    /// the index of the node whose path it drives, the node count, whether the route ends at a
    /// custom point, and whether it has reached the end.
    /// </summary>
    public struct TrafficFixedRouteComponent : IComponentData
    {
        public Entity RouteEntity;
        public int RouteNodeIndex;
        public int RouteLength;
        public bool CustomPointAgent;
        public bool FinishedPath;
    }
}
