// Stand-in for UnityEngine.BoxCollider (Unity engine): an oriented box in its object's space, for raycasts and contacts.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 Corner(int index) => transform.localToWorldMatrix.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f,
            new Vector3((index & 1) == 0 ? -1f : 1f, (index & 2) == 0 ? -1f : 1f, (index & 4) == 0 ? -1f : 1f)));

        internal override bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit)
        {
            hit = default;
            var toLocal = transform.worldToLocalMatrix;
            float[] o = Axes(toLocal.MultiplyPoint3x4(origin) - center), d = Axes(toLocal.MultiplyVector(direction)), half = Axes(size * 0.5f);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int k = 0; k < 3; k++)
            {
                if (d[k] == 0f)
                {
                    if (o[k] < -half[k] || o[k] > half[k])
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (-half[k] - o[k]) / d[k], t2 = (half[k] - o[k]) / d[k];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }

                enter = System.MathF.Max(enter, t1);
                exit = System.MathF.Min(exit, t2);
            }

            // Local and world ray parameters agree, since the direction was mapped linearly with the origin.
            if (enter < 0f || enter > exit)
            {
                return false;
            }

            hit = new RaycastHit
            {
                point = origin + direction * enter,
                distance = enter,
                colliderInstanceID = GetInstanceID()
            };
            return true;
        }

        // Inside: the way out through the nearest face, and how deep the point is in world units.
        internal override bool Contains(Vector3 point, out Vector3 normal, out float depth)
        {
            normal = default;
            depth = float.PositiveInfinity;
            float[] p = Axes(transform.worldToLocalMatrix.MultiplyPoint3x4(point) - center), half = Axes(size * 0.5f), scale = Axes(transform.lossyScale);
            for (int k = 0; k < 3; k++)
            {
                float inside = (half[k] - Mathf.Abs(p[k])) * Mathf.Abs(scale[k]);
                if (inside <= 0f)
                {
                    return false;
                }

                if (inside < depth)
                {
                    depth = inside;
                    normal = transform.rotation * Axis(k, p[k] < 0f ? -1f : 1f);
                }
            }

            return true;
        }

        private static float[] Axes(Vector3 v) => new[] { v.x, v.y, v.z };

        private static Vector3 Axis(int k, float sign) => new Vector3(k == 0 ? sign : 0f, k == 1 ? sign : 0f, k == 2 ? sign : 0f);
    }
}
