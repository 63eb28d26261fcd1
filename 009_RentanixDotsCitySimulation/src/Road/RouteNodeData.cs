/*
 * Holds one route node's position, speed limit, traffic group and direction, and maps the
 * direction bool to PathForwardType Forward or Backward.
 */
namespace Rentanix.DotsCity.Simulation.Road
{
    using Rentanix.Gameplay.Road;
    using Unity.Mathematics;

    public struct RouteNodeData
    {
        public float3 Position;
        public float SpeedLimit;
        public bool ForwardNodeDirection;
        public TrafficGroupType TrafficGroup;
        public PathForwardType ForwardNodeDirectionType => ForwardNodeDirection ? PathForwardType.Forward : PathForwardType.Backward;
    }
}
