using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A hybrid mono-physics car's stuck check (TrafficMonoCollisionSystem): where (x, z) and when its
    /// window of trying to move started (0: none running), whether it is backing off a collision, and
    /// until when checks pause after one.
    /// </summary>
    public struct TrafficMonoStuckInfoComponent : IComponentData
    {
        public AvoidanceState State;
        public float2 SavedPosition;
        public float SavedTimestamp;
        public float NextTime;
    }
}
