using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Sound
{
    public struct CarSoundCommonConfig
    {
        /// <summary>
        /// Squared distance from the cull point within which car sounds are on.
        /// </summary>
        public float EnableDistanceSq;
    }

    public struct CarSoundCommonConfigReference : IComponentData
    {
        public BlobAssetReference<CarSoundCommonConfig> Config;
    }
}
