/*
 * Copies the inspector's box-cast settings into a RaycastConfig blob on an additional entity with
 * no transform. The max ray length is stored both plain and squared, and every other value passes
 * through unchanged.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// The box cast a car sends ahead for obstacles (RaycastConfig).
    /// </summary>
    public class TrafficRaycastConfigAuthoring : MonoBehaviour
    {
        /// <summary>
        /// Whether a hit collider stands for its own entity or for its parent's.
        /// </summary>
        public enum ParentColliderType
        {
            Parent,
            Child,
        }

        [SerializeField, Tooltip("Half width of the cast box in metres")] private float sideOffset = 0.9f;
        [SerializeField, Tooltip("Cast length in metres at top speed")] private float maxRayLength = 12f;
        [SerializeField, Tooltip("Cast length in metres at a standstill")] private float minRayLength = 5f;
        [SerializeField, Tooltip("Half height of the cast box in metres")] private float boxCastHeight = 0.5f;
        [SerializeField, Tooltip("Height of the cast above the car's pivot")] private float rayYaxisOffset = 0.5f;
        /// <summary>
        /// 0.5 is the cosine of 60°, so by default a hit counts while the two directions differ by
        /// up to 60°.
        /// </summary>
        [SerializeField, Tooltip("Least cosine between the car's heading and its way for a hit to count")] private float dotDirection = 0.5f;
        [SerializeField, Tooltip("The cast starts this far in front of the car's bounds")] private float castOffset = 0.2f;
        [SerializeField, Tooltip("Seconds between casts (min, max)")] private Vector2 castFrequency = new Vector2(0.1f, 0.2f);
        [SerializeField, Tooltip("Cell size of the target hash in metres")] private float cellHashSize = 20f;
        /// <summary>
        /// ~0u sets every bit, so by default the cast belongs to and hits all 32 layers.
        /// </summary>
        [SerializeField, Tooltip("Physics layers the cast belongs to and hits")] private uint raycastFilter = ~0u;
        /// <summary>
        /// Left unset, this is Parent, the enum's first value.
        /// </summary>
        [SerializeField] private ParentColliderType checkColliderType;

        private class TrafficRaycastConfigAuthoringBaker : Baker<TrafficRaycastConfigAuthoring>
        {
            public override void Bake(TrafficRaycastConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<RaycastConfig>();
                config.SideOffset = authoring.sideOffset;
                config.MaxRayLength = authoring.maxRayLength;
                // Stored twice, as 12 plain and 144 squared by default, so a reader can use either
                // form without recomputing.
                config.MaxRayLengthSQ = authoring.maxRayLength * authoring.maxRayLength;
                config.MinRayLength = authoring.minRayLength;
                config.BoxCastHeight = authoring.boxCastHeight;
                config.RayYaxisOffset = authoring.rayYaxisOffset;
                config.DotDirection = authoring.dotDirection;
                config.CastOffset = authoring.castOffset;
                // The Vector2 becomes a float2, with x the shortest and y the longest interval:
                // 0.1 s and 0.2 s by default.
                config.CastFrequency = new Unity.Mathematics.float2(authoring.castFrequency.x, authoring.castFrequency.y);
                config.CellHashSize = authoring.cellHashSize;
                // The uint mask is copied bit for bit.
                config.RaycastFilter = authoring.raycastFilter;
                config.CheckColliderType = authoring.checkColliderType;
                AddComponent(entity, new RaycastConfigReference { Config = builder.CreateBlobAssetReference<RaycastConfig>(Allocator.Persistent) });
            }
        }
    }
}
