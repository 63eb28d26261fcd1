// Stand-in for UnityEngine.Physics (Unity engine): raycasts against colliders, and the fixed step moving rigidbodies.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        internal static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();

        private delegate bool Cast(Collider collider, Vector3 direction, out RaycastHit hit);

        // The nearest hit within maxDistance on a collider of an active object whose layer is in layerMask.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Nearest(direction, maxDistance, layerMask, (Collider c, Vector3 d, out RaycastHit hit) => c.Raycast(origin, d, out hit), out hitInfo);

        private static bool Nearest(Vector3 direction, float maxDistance, int layerMask, Cast cast, out RaycastHit hitInfo)
        {
            hitInfo = default;
            float length = direction.magnitude;
            if (length < 1e-6f || !(maxDistance > 0f))
            {
                return false;
            }

            colliders.RemoveAll(c => c.destroyed);
            foreach (var collider in colliders)
            {
                if (collider.gameObject.activeInHierarchy && (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                    cast(collider, direction / length, out var hit) && hit.distance <= maxDistance &&
                    (hitInfo.colliderInstanceID == 0 || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                }
            }

            return hitInfo.colliderInstanceID != 0;
        }

        // The same along the ray; the stand-in's colliders are never triggers.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        // The nearest collider that a box swept from center along direction meets within maxDistance, on an active object whose
        // layer is in layerMask. As in Unity, colliders the box overlaps where it starts are not hit; the stand-in's colliders are
        // never triggers.
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(direction, maxDistance, layerMask, (Collider c, Vector3 d, out RaycastHit hit) => c.BoxCast(center, halfExtents, orientation, d, out hit), out hitInfo);

        // Every hit along the ray within maxDistance on a collider of an active object, in no set order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-6f || !(maxDistance > 0f))
            {
                return hits.ToArray();
            }

            colliders.RemoveAll(c => c.destroyed);
            foreach (var collider in colliders)
            {
                if (collider.gameObject.activeInHierarchy && collider.Raycast(origin, direction / length, out var hit) && hit.distance <= maxDistance)
                {
                    hits.Add(hit);
                }
            }

            return hits.ToArray();
        }

        // Unity's physics step, run by the player loop after the FixedUpdate messages.
        internal static void Simulate(float deltaTime)
        {
            bodies.RemoveAll(b => b.destroyed);
            foreach (var body in bodies.ToArray())
            {
                if (body.gameObject.activeInHierarchy && (!body.isKinematic || body.HasMove))
                {
                    body.Step(deltaTime);
                }
            }
        }
    }
}
