/*
 * Volume and pitch values for a sound entity.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public struct SoundVolume : IComponentData, IQueryTypeParameter
    {
        public float Volume;
        public float Pitch;
    }
}
