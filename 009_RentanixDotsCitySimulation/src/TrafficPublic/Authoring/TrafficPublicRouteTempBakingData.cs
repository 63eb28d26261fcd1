using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic.Authoring
{
    /// <summary>
    /// Baking: the lanes of the route nodes, in the order of the route's FixedRouteNodeElement buffer.
    /// </summary>
    [TemporaryBakingType]
    public struct TrafficPublicRouteTempBakingData : IComponentData, IQueryTypeParameter
    {
        public NativeArray<TrafficPublicRouteNodeTempData> RouteNodes;
    }
}
