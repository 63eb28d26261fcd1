/*
 * Pairs the current crowd volume with its target volume.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound.Pedestrian
{
    public struct CrowdSoundVolume : IComponentData, IQueryTypeParameter
    {
        public float CurrentVolume;
        public float TargetVolume;
    }
}
