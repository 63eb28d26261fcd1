using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic.Authoring
{
    /// <summary>
    /// Baking: the lane a route node stands for, as the traffic node scope, the path's instance id,
    /// its source lane and side; InitRotation takes the lane node's rotation.
    /// </summary>
    public struct TrafficPublicRouteNodeTempData
    {
        public Entity TrafficNodeScopeEntity;
        public int PathInstanceId;
        public int SourceLaneIndex;
        public bool RightPathDirection;
        public bool InitRotation;
    }
}
