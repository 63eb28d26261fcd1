/*
 * ECS component data holding an area's limits, car counters and a lock flag.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    public struct TrafficAreaComponent : IComponentData
    {
        public int MaxEntryQueueCount;
        public int MaxSkipOrderCount;
        public int ActiveCurrentCarCount;
        public int ExitCarCount;
        public bool Locked;
        public int SkippedOrderCount;

        /// <summary>
        /// Zero or negative MaxSkipOrderCount turns skipping off.
        /// </summary>
        public bool SkipOrderSupported => MaxSkipOrderCount > 0;
    }
}
