using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// HasStopEngine: a car parking in view stops its engine.
    /// </summary>
    public struct CarStopEngineConfig
    {
        public bool HasStopEngine;
    }

    public struct CarStopEngineConfigReference : IComponentData
    {
        public BlobAssetReference<CarStopEngineConfig> Config;
    }
}
