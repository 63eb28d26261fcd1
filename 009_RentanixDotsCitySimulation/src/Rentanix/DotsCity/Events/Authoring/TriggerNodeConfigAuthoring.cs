/*
 * Turns an inspector toggle into baked ECS data: the baker writes the flag into a blob asset and
 * attaches its reference to an extra entity, while the authoring component also exposes the flag
 * to TriggerNodeService at runtime.
 */
using Rentanix.Attributes;
using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Events.Authoring
{
    public class TriggerNodeConfigAuthoring : SyncConfigBase
    {
        [Tooltip("Activate this config & set the trigger type to the desired traffic or pedestrian node. Event can be retrieved from <b>TriggerNodeService</b>")]
        [SerializeField, OnValueChanged(nameof(Sync))]
        private bool isActivated;

        public bool IsActivated => isActivated;

        class TriggerNodeConfigAuthoringBaker : Baker<TriggerNodeConfigAuthoring>
        {
            public override void Bake(TriggerNodeConfigAuthoring authoring)
            {
                // The extra entity needs no transform, since it only holds config data.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None, false, "");
                var blobBuilder = new BlobBuilder(Allocator.Temp);

                ref var config = ref blobBuilder.ConstructRoot<TriggerNodeConfig>();

                config.IsActivated = authoring.isActivated;

                // Persistent allocation lets the blob outlive the temporary builder, and
                // AddBlobAsset hands its lifetime to the baking system.
                var triggerNodeConfigReference = blobBuilder.CreateBlobAssetReference<TriggerNodeConfig>(Allocator.Persistent);
                AddBlobAsset(ref triggerNodeConfigReference, out _);

                AddComponent(entity, new TriggerNodeConfigReference { Config = triggerNodeConfigReference });

                blobBuilder.Dispose();
            }
        }
    }
}
