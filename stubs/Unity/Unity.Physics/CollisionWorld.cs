// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Mathematics;

namespace Unity.Physics
{
    /// <summary>The colliders of physics world 0 as the last build placed them; casts test every body, and return the closest hit.</summary>
    public struct CollisionWorld
    {
        internal RigidBody[] Bodies;

        public bool CastRay(RaycastInput input, out RaycastHit closestHit)
        {
            bool hit = Cast(input.Start, quaternion.identity, default, input.End - input.Start, input.Filter, true, out int body, out float fraction, out var position, out var normal);
            closestHit = hit ? new RaycastHit { Fraction = fraction, Position = position, SurfaceNormal = normal, RigidBodyIndex = body, Entity = Bodies[body].Entity } : default;
            return hit;
        }

        /// <summary>halfExtents are half the box's size; the hit's Fraction is of maxDistance.</summary>
        public bool BoxCast(float3 center, quaternion orientation, float3 halfExtents, float3 direction, float maxDistance, out ColliderCastHit hitInfo, CollisionFilter filter, QueryInteraction queryInteraction = QueryInteraction.Default)
        {
            // This stub ignores queryInteraction, whereas Unity Physics uses it to leave trigger
            // colliders out of the cast when it is IgnoreTriggers.
            bool hit = Cast(center, orientation, halfExtents, direction * maxDistance, filter, false, out int body, out float fraction, out var position, out var normal);
            hitInfo = hit ? new ColliderCastHit { Fraction = fraction, Position = position, SurfaceNormal = normal, RigidBodyIndex = body, Entity = Bodies[body].Entity } : default;
            return hit;
        }

        private bool Cast(float3 center, quaternion orientation, float3 halfExtents, float3 translation, CollisionFilter filter, bool ray, out int closest, out float fraction, out float3 position, out float3 normal)
        {
            closest = -1;
            fraction = float.MaxValue;
            position = normal = default;
            if (Bodies == null) return false;

            var extent = ShapeCast.Extent(orientation, halfExtents);
            var min = ShapeCast.Min(center, center + translation) - extent;
            var max = math.max(center, center + translation) + extent;

            for (int i = 0; i < Bodies.Length; i++)
            {
                ref readonly var body = ref Bodies[i];
                if (!CollisionFilter.IsCollisionEnabled(filter, body.Filter) || !ShapeCast.Overlaps(body, min, max)) continue;

                if (ShapeCast.Sweep(body, center, orientation, halfExtents, translation, ray, out float t, out var p, out var n) && t < fraction)
                {
                    closest = i;
                    fraction = t;
                    position = p;
                    normal = n;
                }
            }

            return closest >= 0;
        }
    }
}
