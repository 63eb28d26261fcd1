/*
 * Level-wide sound switches for general sounds, traffic sounds and random horns, stored in a blob
 * that a component references.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public struct SoundLevelConfigData
    {
        public bool HasSounds;
        public bool TrafficHasSounds;
        public bool RandomHornsSound;
    }

    public struct SoundLevelConfigReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<SoundLevelConfigData> Config;
    }
}
