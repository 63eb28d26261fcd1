// Stand-in for Unity.Physics (Unity engine): a body of the collision world, its collider placed in world space.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    /// <summary>
    /// Unlike Unity's RigidBody, which keeps a collider reference with a WorldFromBody transform
    /// and Scale, this stub holds the shape already placed in world space, with its world bounds.
    /// </summary>
    internal struct RigidBody
    {
        public Entity Entity;
        public CollisionFilter Filter;
        public bool IsBox;
        public float3 Center;
        public quaternion Orientation;
        public float3 HalfExtents;
        public float3 Vertex0;
        public float3 Vertex1;
        public float Radius;
        public float3 Min;
        public float3 Max;

        public static RigidBody Place(Entity entity, in Collider collider, float3 position, quaternion rotation, float scale)
        {
            var body = new RigidBody { Entity = entity, Filter = collider.Filter, IsBox = collider.IsBox, Radius = collider.Radius * scale };

            if (collider.IsBox)
            {
                body.Center = position + math.rotate(rotation, collider.Center * scale);
                body.Orientation = math.mul(rotation, collider.Orientation);
                body.HalfExtents = collider.HalfExtents * scale;
                var extent = ShapeCast.Extent(body.Orientation, body.HalfExtents);
                body.Min = body.Center - extent;
                body.Max = body.Center + extent;
            }
            else
            {
                body.Vertex0 = position + math.rotate(rotation, collider.Vertex0 * scale);
                body.Vertex1 = position + math.rotate(rotation, collider.Vertex1 * scale);
                body.Min = ShapeCast.Min(body.Vertex0, body.Vertex1) - body.Radius;
                body.Max = math.max(body.Vertex0, body.Vertex1) + body.Radius;
            }

            return body;
        }
    }
}
