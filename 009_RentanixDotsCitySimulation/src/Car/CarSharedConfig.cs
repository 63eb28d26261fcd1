using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The car models' sound sets and engine settings, by model index: slot 0 of SoundConfigs and
    /// SoundEngineConfigs holds the collection's shared ones.
    /// </summary>
    public struct CarSharedConfig
    {
        public BlobArray<CarData> CarDatas;
        public BlobArray<CarSoundConfig> SoundConfigs;
        public BlobArray<BlobEngineSoundData> SoundEngineConfigs;
    }

    public struct CarData
    {
        public int SoundConfigIndex;
        public int SoundEngineIndex;
    }

    /// <summary>
    /// A sound set: a sound ID by CarSoundType, -1 for none.
    /// </summary>
    public struct CarSoundConfig
    {
        public BlobArray<BlobSoundData> Sounds;
    }

    public struct BlobSoundData
    {
        public int SoundId;
    }

    public struct BlobEngineSoundData
    {
        public float MinPitch;
        public float MaxPitch;
        public float MaxLoadSpeed;
        public float MaxVolumeSpeed;
        public float MinVolume;
    }
}
