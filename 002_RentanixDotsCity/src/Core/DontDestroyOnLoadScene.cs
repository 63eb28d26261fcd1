/*
 * Abstract config components that turn a component's settings into an unmanaged IComponentData,
 * either built by value or backed by a blob asset. At runtime ConvertInternal adds the built
 * config to the given entity, and the blob variant keeps its blob in a field so Dispose can
 * release it. Under baking, CreateConfig(IBaker) registers the blob with the baker instead, and
 * that blob is never stored in the field.
 */
using Rentanix.Attributes;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class RuntimeConfigAwaiter : RuntimeEntityConfigBase
    {
        /// <summary>
        /// Set only through Initialize; subclasses can read it but not change it.
        /// </summary>
        protected bool RecreateOnStart { get; private set; }

        public virtual void Initialize(bool recreateOnStart)
        {
            RecreateOnStart = recreateOnStart;
        }
    }

    public abstract class RuntimeConfigUpdater<T> : RuntimeConfigAwaiter<T> where T : unmanaged, IComponentData
    {
        public abstract T CreateConfig();

        protected override void ConvertInternal(Entity entity, EntityManager dstManager)
        {
            dstManager.AddComponentData(entity, CreateConfig());
        }
    }

    public abstract class RuntimeConfigUpdater<T, TBlobRef> : RuntimeConfigAwaiter<T> where T : unmanaged, IComponentData where TBlobRef : unmanaged
    {
        private BlobAssetReference<TBlobRef> blobRef;

        public abstract T CreateConfig(BlobAssetReference<TBlobRef> blobRef);
        protected abstract BlobAssetReference<TBlobRef> CreateConfigBlob();

        public override void Dispose()
        {
            base.Dispose();

            if (blobRef.IsCreated)
            {
                blobRef.Dispose();
                // Resetting to default makes IsCreated false, so a repeated Dispose skips the
                // release.
                blobRef = default;
            }
        }

        public T CreateConfig(IBaker baker)
        {
            BlobAssetReference<TBlobRef> blobRef = CreateConfigBlob();
            baker.AddBlobAsset(ref blobRef, out var _);
            return CreateConfig(blobRef);
        }

        public virtual T CreateConfig()
        {
            BlobAssetReference<TBlobRef> blobRef = CreateConfigBlob();
            // This blob is not stored in the field, so Dispose here never releases it.
            return CreateConfig(blobRef);
        }

        protected override void ConvertInternal(Entity entity, EntityManager dstManager)
        {
            blobRef = CreateConfigBlob();
            dstManager.AddComponentData(entity, CreateConfig(blobRef));
        }
    }
}
