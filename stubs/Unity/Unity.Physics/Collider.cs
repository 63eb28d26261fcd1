// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    /// <summary>A collider in body space, kept in a blob: an oriented box, or a segment with a radius (a sphere when both ends meet, else a capsule).</summary>
    public struct Collider
    {
        internal bool IsBox;
        internal CollisionFilter Filter;
        internal float3 Center;
        internal quaternion Orientation;
        internal float3 HalfExtents;
        internal float3 Vertex0;
        internal float3 Vertex1;
        internal float Radius;

        internal static BlobAssetReference<Collider> Create(Collider collider)
        {
            var builder = new BlobBuilder(Allocator.Temp);
            builder.ConstructRoot<Collider>() = collider;
            var result = builder.CreateBlobAssetReference<Collider>(Allocator.Persistent);
            builder.Dispose();
            return result;
        }
    }
}
