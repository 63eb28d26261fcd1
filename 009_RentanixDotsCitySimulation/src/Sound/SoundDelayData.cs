/*
 * Delay before a sound: its duration and the timestamp when the delay finishes.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public struct SoundDelayData : IComponentData, IQueryTypeParameter
    {
        public float Duration;
        public float FinishTimestamp;
    }
}
