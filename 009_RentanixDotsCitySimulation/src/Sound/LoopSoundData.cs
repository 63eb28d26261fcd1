/*
 * Loop timing for a sound: its duration and the timestamp at which it finishes.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public struct LoopSoundData : IComponentData, IQueryTypeParameter
    {
        public float Duration;
        public float FinishTimestamp;
    }
}
