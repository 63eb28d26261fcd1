using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The lane the car drives: its global path index, the route node it heads for and that node's waypoint.
    /// </summary>
    public struct TrafficPathComponent : IComponentData
    {
        public int CurrentGlobalPathIndex;
        public int LocalPathNodeIndex;
        public float3 DestinationWayPoint;
        public float3 PreviousDestination;
        public float LateralOffset;
        public PathForwardType PathDirection;
    }
}
