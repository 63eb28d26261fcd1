/*
 * Holds the baked CarSharedConfig blob, which CarEngineSoundSystem reads as a singleton.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    public struct CarSharedDataConfigReference : IComponentData
    {
        public BlobAssetReference<CarSharedConfig> Config;
    }
}
