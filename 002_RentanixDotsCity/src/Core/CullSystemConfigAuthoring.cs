using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// The scene's culling switch, as the CullSystemConfigReference singleton.
    /// </summary>
    public class CullSystemConfigAuthoring : RuntimeConfigUpdater<CullSystemConfigReference, CullSystemConfig>
    {
        [SerializeField] private bool hasCull = true;

        public bool HasCull { get => hasCull; set => hasCull = value; }

        private class CullSystemConfigAuthoringBaker : Baker<CullSystemConfigAuthoring>
        {
            public override void Bake(CullSystemConfigAuthoring authoring)
            {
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
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var config = ref builder.ConstructRoot<CullSystemConfig>();
            config.HasCull = hasCull;
            return builder.CreateBlobAssetReference<CullSystemConfig>(Allocator.Persistent);
        }
    }
}
