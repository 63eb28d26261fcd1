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

        // Separating axes of two boxes, the swept one moving at unit speed: along each of the 15 axes (the faces of both and the
        // crosses of their edges) the boxes overlap over a span of travel, and they touch where all the spans meet.
        internal override bool BoxCast(Vector3 center, Vector3 halfExtents, Quaternion orientation, Vector3 direction, out RaycastHit hit)
        {
            hit = default;
            var toWorld = transform.localToWorldMatrix;
            Vector3 offset = toWorld.MultiplyPoint3x4(this.center) - center;
            var own = new[] { toWorld.MultiplyVector(new Vector3(size.x * 0.5f, 0f, 0f)), toWorld.MultiplyVector(new Vector3(0f, size.y * 0.5f, 0f)),
                toWorld.MultiplyVector(new Vector3(0f, 0f, size.z * 0.5f)) };
            var swept = new[] { orientation * new Vector3(halfExtents.x, 0f, 0f), orientation * new Vector3(0f, halfExtents.y, 0f), orientation * new Vector3(0f, 0f, halfExtents.z) };
            var axes = new System.Collections.Generic.List<Vector3>(own);
            axes.AddRange(swept);
            foreach (var a in own)
            {
                foreach (var b in swept)
                {
                    axes.Add(Vector3.Cross(a, b));
                }
            }

            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            foreach (var edge in axes)
            {
                if (edge.sqrMagnitude < 1e-12f)
                {
                    continue;
                }

                // Unit axes, so that a box moving along a face (a level cast just over the ground) counts as parallel to it.
                var axis = edge.normalized;

                float reach = 0f, gap = Vector3.Dot(offset, axis), speed = Vector3.Dot(direction, axis);
                for (int k = 0; k < 3; k++)
                {
                    reach += Mathf.Abs(Vector3.Dot(own[k], axis)) + Mathf.Abs(Vector3.Dot(swept[k], axis));
                }

                if (Mathf.Abs(speed) < 1e-9f)
                {
                    if (Mathf.Abs(gap) > reach)
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (gap - reach) / speed, t2 = (gap + reach) / speed;
                enter = System.MathF.Max(enter, System.MathF.Min(t1, t2));
                exit = System.MathF.Min(exit, System.MathF.Max(t1, t2));
            }

            if (enter < 0f || enter > exit)
            {
                return false;
            }

            // The point is the swept box's centre where it touches.
            hit = new RaycastHit { point = center + direction * enter, distance = enter, colliderInstanceID = GetInstanceID() };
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
