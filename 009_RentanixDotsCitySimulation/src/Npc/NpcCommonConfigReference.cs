/*
 * Holds the baked NpcCommonConfig blob; NpcHashMapSystem requires and reads it.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc
{
    public struct NpcCommonConfigReference : IComponentData
    {
        public BlobAssetReference<NpcCommonConfig> Config;
    }
}
