using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Destination distances shared by the cars of one prefab; Unique when they are the prefab's own
    /// rather than the scene's.
    /// </summary>
    public struct TrafficDestinationSharedConfig : ISharedComponentData
    {
        public float MinDistanceToTarget;
        public float MinDistanceToPathPointTarget;
        public float MaxDistanceFromPreviousLightSQ;
        public float MinDistanceToNewLight;
        public float MinDistanceToTargetRouteNode;
        public float MinDistanceToTargetRailRouteNode;
        public bool Unique;
    }
}
