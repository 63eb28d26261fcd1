// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics
{
    public static class CapsuleCollider
    {
        public static BlobAssetReference<Collider> Create(CapsuleGeometry geometry) => Create(geometry, CollisionFilter.Default);

        /// <summary>
        /// Accepts any radius and vertices, unlike Unity Physics, which throws on invalid ones.
        /// </summary>
        public static BlobAssetReference<Collider> Create(CapsuleGeometry geometry, CollisionFilter filter) =>
            Collider.Create(new Collider { Filter = filter, Vertex0 = geometry.Vertex0, Vertex1 = geometry.Vertex1, Radius = geometry.Radius });
    }
}
