/*
 * Component holding a blob reference to the general core settings.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    public struct GeneralCoreSettingsDataReference : IComponentData
    {
        public BlobAssetReference<GeneralCoreSettingsData> Config;
    }
}
