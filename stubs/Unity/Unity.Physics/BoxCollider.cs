// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    public static class BoxCollider
    {
        public static BlobAssetReference<Collider> Create(BoxGeometry geometry) => Create(geometry, CollisionFilter.Default);

        public static BlobAssetReference<Collider> Create(BoxGeometry geometry, CollisionFilter filter)
        {
            // Only the orientation is checked; Unity also rejects a non-finite center or size.
            if (math.abs(math.dot(geometry.Orientation, geometry.Orientation) - 1f) > 1e-3f)
            {
                throw new ArgumentException("Invalid box orientation: it must be a normalized quaternion.");
            }

            return Collider.Create(new Collider { IsBox = true, Filter = filter, Center = geometry.Center, Orientation = geometry.Orientation, HalfExtents = geometry.Size * 0.5f });
        }
    }
}
