using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Config
{
    public struct CommonGeneralSettings
    {
        /// <summary>
        /// Props remember where they stand and take damage when moved or turned.
        /// </summary>
        public bool PropsDamageSupport;
    }

    public struct CommonGeneralSettingsReference : IComponentData
    {
        public BlobAssetReference<CommonGeneralSettings> Config;
    }
}
