using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car drives to a custom point off its lane path (avoidance), with its front, back or
    /// centre (VehicleBoundsPoint), backward with ReverseMovement; CustomSpeedLimit, AchieveDistance
    /// and CustomDuration 0 take the config's, CustomDuration -1 sets no time limit. Passed once it
    /// is reached (Achieved) or its time is up (Expired) and the car is back on its lane.
    /// </summary>
    public struct TrafficCustomDestinationComponent : IComponentData
    {
        public float3 Destination;
        public DestinationState DestinationState;
        public DestinationStateFlags Flags;
        public VehicleBoundsPoint VehicleBoundsPoint;
        public float CustomSpeedLimit;
        public float AchieveDistance;
        public float CustomDuration;
        public float DisableTimestamp;

        public bool CustomProcess => (Flags & DestinationStateFlags.CustomProcess) != 0;
        public bool ReverseMovement => (Flags & DestinationStateFlags.ReverseMovement) != 0;
        public bool Idle => (Flags & DestinationStateFlags.Idle) != 0;
        public bool Passed => DestinationState == DestinationState.Achieved || DestinationState == DestinationState.Expired;
    }
}
