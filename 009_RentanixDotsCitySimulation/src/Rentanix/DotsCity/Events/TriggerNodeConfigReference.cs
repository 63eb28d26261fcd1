/*
 * A component that holds, through a shared blob asset, the single IsActivated switch for trigger
 * nodes.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Events
{
    public struct TriggerNodeConfig
    {
        public bool IsActivated;
    }

    public struct TriggerNodeConfigReference : IComponentData
    {
        public BlobAssetReference<TriggerNodeConfig> Config;
    }
}
