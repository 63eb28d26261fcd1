using Unity.Entities;
using static Rentanix.DotsCity.Simulation.Traffic.TrafficCollisionConfigAuthoring;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The traffic's collision and avoidance settings (TrafficCollisionConfigAuthoring): which
    /// avoidance runs, when a car counts as stuck and how far it backs off, and how the advanced
    /// avoidance goes round an obstacle and back to its lane.
    /// </summary>
    public struct TrafficCollisionConfig
    {
        public AvoidanceType AvoidanceType;
        public bool AvoidStuckedCollision;
        public float StuckDistanceSQ;
        public float StuckDuration;
        public float PostActivationDelay;
        public float DefaultReverseDistance;
        public float DefaultReverseDuration;
        public float ReverseDistanceToObstacle;
        public float MaxDistanceToObstacle;
        public float ReverseOnStuckDistance;
        public float ReverseOnStuckAchieve;
        public float ReverseOnStuckDuration;
        public float DistanceToEndCheckLight;
        public float PlayerWaitDuration;
        public float PlayerMinOverlap;
        public float LaneGapLateral;
        public float MinOffsetToChangeLane;
        public float LateralAvoidanceOffset;
        public float LateralAvoidanceAchieveDistance;
        public float LateralRetryOffset;
        public int MaxRetryCount;
        public float ReturnRetryDistance;
        public float ReturnTargetPathDistance;
        public float ReturnTargetAchieveDistance;
    }

    public struct TrafficCollisionConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficCollisionConfig> Config;
    }
}
