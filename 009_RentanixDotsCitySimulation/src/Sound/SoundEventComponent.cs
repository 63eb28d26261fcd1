/*
 * Pending sound command per entity: default, stop, stop with fadeout, or play.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public enum SoundEventType
    {
        Default,
        Stop,
        StopFadeout,
        Play
    }

    public struct SoundEventComponent : IComponentData, IQueryTypeParameter
    {
        public SoundEventType NewEvent;
    }
}
