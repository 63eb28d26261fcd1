/*
 * Blob layout of the culling config and the component that references it.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    public struct CullSystemConfig
    {
        public bool HasCull;
        public CullCameraSharedConfig CameraConfig;
    }

    public struct CullSystemConfigReference : IComponentData
    {
        public BlobAssetReference<CullSystemConfig> Config;
    }
}
