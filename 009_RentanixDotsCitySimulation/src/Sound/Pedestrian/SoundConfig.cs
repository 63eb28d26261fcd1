/*
 * Blob of sound ids for a pedestrian death and for entering or exiting a tram. A component
 * references the blob.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound.Pedestrian
{
    public struct SoundConfig
    {
        public int DeathSoundId;
        public int EnterTramSoundId;
        public int ExitTramSoundId;
    }

    public struct SoundConfigReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<SoundConfig> Config;
    }
}
