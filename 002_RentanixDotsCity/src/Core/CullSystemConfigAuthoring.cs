/*
 * Bakes the inspector culling values into a persistent blob that holds the cull switch and a
 * CullCameraSharedConfig with squared ranges. The blob's reference goes on an extra entity as a
 * CullSystemConfigReference component that systems can read. The class overrides two base hooks:
 * one builds the blob, the other wraps a blob reference in that component.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// The scene's culling switch and camera culling ranges (in metres; squared in the config), as the
    /// CullSystemConfigReference singleton.
    /// </summary>
    public class CullSystemConfigAuthoring : RuntimeConfigUpdater<CullSystemConfigReference, CullSystemConfig>
    {
        [SerializeField] private bool hasCull = true;
        [SerializeField] private bool ignoreY;
        [SerializeField] private float viewPortOffset;
        [SerializeField] private float visibleDistance;
        [SerializeField] private float preinitDistance;
        [SerializeField] private float maxDistance;
        [SerializeField] private float behindVisibleDistance;
        [SerializeField] private float behindPreinitDistance;
        [SerializeField] private float behindMaxDistance;

        public bool HasCull { get => hasCull; set => hasCull = value; }

        private class CullSystemConfigAuthoringBaker : Baker<CullSystemConfigAuthoring>
        {
            public override void Bake(CullSystemConfigAuthoring authoring)
            {
                // The config goes on an additional entity with no transform components, separate
                // from the GameObject's own entity.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                AddComponent(entity, authoring.CreateConfig(this));
            }
        }

        public override CullSystemConfigReference CreateConfig(BlobAssetReference<CullSystemConfig> blobRef)
        {
            return new CullSystemConfigReference { Config = blobRef };
        }

        protected override BlobAssetReference<CullSystemConfig> CreateConfigBlob()
        {
            // The builder is temporary and disposed by using, while the blob it creates is
            // separate and persistent.
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var config = ref builder.ConstructRoot<CullSystemConfig>();
            // Squaring once here lets culling compare squared distances directly; for example,
            // visibleDistance 100 becomes 10000. A negative value squares to a positive one, so -5
            // gives 25.
            config.HasCull = hasCull;
            config.CameraConfig = new CullCameraSharedConfig
            {
                IgnoreY = ignoreY,
                ViewPortOffset = viewPortOffset,
                VisibleDistanceSQ = visibleDistance * visibleDistance,
                PreinitDistanceSQ = preinitDistance * preinitDistance,
                MaxDistanceSQ = maxDistance * maxDistance,
                BehindVisibleDistanceSQ = behindVisibleDistance * behindVisibleDistance,
                BehindPreinitDistanceSQ = behindPreinitDistance * behindPreinitDistance,
                BehindMaxDistanceSQ = behindMaxDistance * behindMaxDistance,
            };
            return builder.CreateBlobAssetReference<CullSystemConfig>(Allocator.Persistent);
        }
    }
}
