/*
 * Stores the previously applied volume and pitch of a sound.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public struct SoundCacheVolume : IComponentData, IQueryTypeParameter
    {
        public float PreviousVolume;
        public float PreviousPitch;
    }
}
