/*
 * Bakes the NPC common settings into a blob asset held on an extra entity. The baker copies the
 * hashmap switch and capacity from the assigned NpcCommonSettingsConfig, falls back to a disabled
 * hashmap with zero capacity when no asset is assigned or the switch is off, and exposes the blob
 * through an NpcCommonConfigReference component.
 */
using Rentanix.Attributes;
using Rentanix.DotsCity.Core;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Npc.Authoring
{
    public class NpcCommonConfigAuthoring : SyncConfigBase
    {
        [DocLinker("https://docs.example/en/latest/npc.html#npc-common-config")]
        [SerializeField]
        private string link;

        [OnValueChanged("Sync")]
        [Expandable]
        [SerializeField] private NpcCommonSettingsConfig npcCommonSettingsConfig;

        private class NpcCommonConfigAuthoringBaker : Baker<NpcCommonConfigAuthoring>
        {
            public override void Bake(NpcCommonConfigAuthoring authoring)
            {
                // The config lives on its own entity, which needs no transform data.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);

                // The builder is temporary and disposed at scope end, after
                // CreateBlobAssetReference has copied the data into a persistent allocation.
                using var blobBuilder = new BlobBuilder(Unity.Collections.Allocator.Temp);

                ref var npcCommonConfig = ref blobBuilder.ConstructRoot<NpcCommonConfig>();

                var npcCommonSettingsConfig = authoring.npcCommonSettingsConfig;

                if (npcCommonSettingsConfig != null && npcCommonSettingsConfig.RegisterHashmap)
                {
                    npcCommonConfig.HashEnabled = true;
                    npcCommonConfig.NpcHashMapCapacity = npcCommonSettingsConfig.NpcHashMapCapacity;
                }
                else
                {
                    npcCommonConfig.HashEnabled = false;
                    npcCommonConfig.NpcHashMapCapacity = 0;
                }

                var blobAssetRef = blobBuilder.CreateBlobAssetReference<NpcCommonConfig>(Unity.Collections.Allocator.Persistent);

                // Registering the blob with the baker lets baking deduplicate it and manage its
                // lifetime; the returned hash is unused.
                AddBlobAsset(ref blobAssetRef, out _);

                AddComponent(entity, new NpcCommonConfigReference
                {
                    Config = blobAssetRef
                });
            }
        }
    }
}
