using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car's distance to its path end when its stuck timer was last armed, and the time from
    /// which the timer counts (0: never armed).
    /// </summary>
    public struct TrafficStuckInfoComponent : IComponentData
    {
        public float SavedRemainDistance;
        public float SavedTimestamp;
    }
}
