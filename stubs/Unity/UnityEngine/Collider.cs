// Stand-in for UnityEngine.Collider (Unity engine): a shape that physics raycasts and contacts see.
namespace UnityEngine
{
    public class Collider : Component
    {
        public Collider()
        {
            Physics.colliders.Add(this);
        }

        // The body this collider moves with: a Rigidbody on its object or a parent.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    if (t.TryGetComponent(out Rigidbody body))
                    {
                        return body;
                    }
                }

                return null;
            }
        }

        // Unity's rule: a ray starting inside the shape does not hit it. The direction is normalized.
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit)
        {
            hit = default;
            return false;
        }

        // A box swept along the normalized direction; the hit's distance is how far it travels before it touches.
        internal virtual bool BoxCast(Vector3 center, Vector3 halfExtents, Quaternion orientation, Vector3 direction, out RaycastHit hit)
        {
            hit = default;
            return false;
        }

        internal virtual bool Contains(Vector3 point, out Vector3 normal, out float depth)
        {
            normal = default;
            depth = 0f;
            return false;
        }
    }
}
