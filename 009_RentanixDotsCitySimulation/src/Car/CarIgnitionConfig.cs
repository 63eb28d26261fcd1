using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// HasIgnition: a driver starting a car in view plays its Ignition sound.
    /// </summary>
    public struct CarIgnitionConfig
    {
        public bool HasIgnition;
    }

    public struct CarIgnitionConfigReference : IComponentData
    {
        public BlobAssetReference<CarIgnitionConfig> Config;
    }
}
