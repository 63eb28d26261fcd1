/*
 * Bakes the three inspector settings into a persistent blob stored on an extra entity. A second
 * extra entity becomes the prefab for NavMesh obstacle entities and carries tracking and
 * pooled-event components, with the pooled-event tag starting disabled.
 */
using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.NavMesh
{
    /// <summary>
    /// Bakes how traffic cars load their NavMesh obstacles (how often, the size margin, only in view)
    /// and the prefab of the entity that carries an obstacle along with its car.
    /// </summary>
    public class TrafficNavMeshLoaderConfigAuthoring : MonoBehaviour
    {
        /// <summary>
        /// Min(0) keeps both values non-negative in the inspector.
        /// </summary>
        [SerializeField, Min(0)] private float loadFrequency = 0.5f;
        [SerializeField, Min(0)] private float sizeOffset = 0.5f;
        [SerializeField] private bool loadOnlyInView;

        private class TrafficNavMeshLoaderConfigAuthoringBaker : Baker<TrafficNavMeshLoaderConfigAuthoring>
        {
            public override void Bake(TrafficNavMeshLoaderConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficNavMeshLoaderConfig>();
                config.LoadFrequency = authoring.loadFrequency;
                config.SizeOffset = authoring.sizeOffset;
                config.LoadOnlyInView = authoring.loadOnlyInView;
                var blob = builder.CreateBlobAssetReference<TrafficNavMeshLoaderConfig>(Allocator.Persistent);
                // Registers the blob with the baker, which then owns its lifetime and may swap in
                // an identical blob that was already baked. The hash output is not needed.
                AddBlobAsset(ref blob, out _);
                AddComponent(entity, new TrafficNavMeshLoaderConfigReference { Config = blob });

                var prefab = CreateAdditionalEntity(TransformUsageFlags.Dynamic);
                AddComponent<Prefab>(prefab);
                AddComponent<NavMeshObstaclePrefabTag>(prefab);
                AddComponent<EntityTrackerComponent>(prefab);
                AddComponent<PooledEventTag>(prefab);
                // The tag is present but disabled, so it can be switched on later without a
                // structural change.
                SetComponentEnabled<PooledEventTag>(prefab, false);
            }
        }
    }
}
