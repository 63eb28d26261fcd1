using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A car's avoidance: its state (and the one it returns to), the obstacle it goes round with the
    /// point beside it (Dst) and the way out (AvoidanceDir), retries, the time of the next step and
    /// the stuck window (SavedTimestamp 0: none open; SavedPosition: x and z where it opened).
    /// </summary>
    public struct TrafficAvoidanceComponent : IComponentData
    {
        public AvoidanceState State;
        public AvoidanceState PreviousState;
        public AvoidanceFlags Flags;
        public Entity ObstacleEntity;
        public float3 ObstaclePos;
        public float3 Dst;
        public float3 AvoidanceDir;
        public int RetryCount;
        public float NextTime;
        public float SavedTimestamp;
        public float2 SavedPosition;

        public bool ChangeFailed => (Flags & AvoidanceFlags.ChangeFailed) != 0;
        public bool WaitedForPlayer => (Flags & AvoidanceFlags.WaitedForPlayer) != 0;
        public bool NextPath => (Flags & AvoidanceFlags.NextPath) != 0;
        public bool LeftAvoidance => (Flags & AvoidanceFlags.LeftAvoidance) != 0;
        public bool RecalcObstacle => State == AvoidanceState.RecalcObstacle;
    }
}
