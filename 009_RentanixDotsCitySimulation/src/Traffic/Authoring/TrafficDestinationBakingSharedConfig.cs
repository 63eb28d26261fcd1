using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// A car prefab's own destination distances, baked by TrafficCarEntityEditorBakingSystem into its
    /// TrafficDestinationSharedConfig.
    /// </summary>
    [TemporaryBakingType]
    public struct TrafficDestinationBakingSharedConfig : IComponentData
    {
        public float MinDistanceToTarget;
        public float MinDistanceToPathPointTarget;
        public float MaxDistanceFromPreviousLightSQ;
        public float MinDistanceToNewLight;
        public float MinDistanceToTargetRouteNode;
        public float MinDistanceToTargetRailRouteNode;
    }
}
