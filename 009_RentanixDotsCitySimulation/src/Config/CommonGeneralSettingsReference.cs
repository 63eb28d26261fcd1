using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Config
{
    public struct CommonGeneralSettingsReference : IComponentData
    {
        public BlobAssetReference<CommonGeneralSettingsData> Config;
    }
}
