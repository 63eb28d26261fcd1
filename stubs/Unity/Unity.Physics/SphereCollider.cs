// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics
{
    public static class SphereCollider
    {
        public static BlobAssetReference<Collider> Create(SphereGeometry geometry) => Create(geometry, CollisionFilter.Default);

        /// <summary>
        /// Accepts any radius and centre, unlike Unity Physics, which throws on invalid ones.
        /// </summary>
        public static BlobAssetReference<Collider> Create(SphereGeometry geometry, CollisionFilter filter) =>
            Collider.Create(new Collider { Filter = filter, Vertex0 = geometry.Center, Vertex1 = geometry.Center, Radius = geometry.Radius });
    }
}
