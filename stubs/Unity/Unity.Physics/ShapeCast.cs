// Stand-in for Unity.Physics (Unity engine): sweeps an oriented box (a point for rays) against one body of the collision world.
using System;
using Unity.Mathematics;

namespace Unity.Physics
{
    internal static class ShapeCast
    {
        private const float Tolerance = 1e-4f;

        /// <summary>
        /// The box with centre c moves by d as t goes from 0 to 1; finds the first t at which it touches the body, with the touched
        /// point on the body and the body's surface normal there. A ray (a point) starting inside a body does not hit it; a box
        /// starting in contact hits at 0.
        /// </summary>
        public static bool Sweep(in RigidBody body, float3 c, quaternion q, float3 h, float3 d, bool ray, out float t, out float3 position, out float3 normal)
        {
            return body.IsBox ? SweepBox(body, c, q, h, d, ray, out t, out position, out normal) : SweepRounded(body, c, q, h, d, ray, out t, out position, out normal);
        }

        public static bool Overlaps(in RigidBody body, float3 min, float3 max) =>
            body.Min.x <= max.x && body.Max.x >= min.x && body.Min.y <= max.y && body.Max.y >= min.y && body.Min.z <= max.z && body.Max.z >= min.z;

        /// <summary>Half size, along the world axes, of the box's world bounds.</summary>
        public static float3 Extent(quaternion q, float3 h) =>
            math.abs(math.rotate(q, new float3(h.x, 0, 0))) + math.abs(math.rotate(q, new float3(0, h.y, 0))) + math.abs(math.rotate(q, new float3(0, 0, h.z)));

        public static float3 Min(float3 a, float3 b) => new float3(math.min(a.x, b.x), math.min(a.y, b.y), math.min(a.z, b.z));

        private static float3 Clamp(float3 p, float3 h) => new float3(math.clamp(p.x, -h.x, h.x), math.clamp(p.y, -h.y, h.y), math.clamp(p.z, -h.z, h.z));

        private static float3 ToLocal(quaternion q, float3 v) => math.rotate(new quaternion(-q.value.x, -q.value.y, -q.value.z, q.value.w), v);

        private static float3 ClosestOnBox(float3 point, float3 center, quaternion q, float3 h) => center + math.rotate(q, Clamp(ToLocal(q, point - center), h));

        /// <summary>Separating axes with motion: the box and the body overlap while they overlap on all 15 axes at once.</summary>
        private static bool SweepBox(in RigidBody body, float3 c, quaternion q, float3 h, float3 d, bool ray, out float t, out float3 position, out float3 normal)
        {
            t = 0;
            position = normal = default;

            Span<float3> a = stackalloc float3[] { math.rotate(q, math.right()), math.rotate(q, math.up()), math.rotate(q, math.forward()) };
            Span<float3> b = stackalloc float3[] { math.rotate(body.Orientation, math.right()), math.rotate(body.Orientation, math.up()), math.rotate(body.Orientation, math.forward()) };
            Span<float3> axes = stackalloc float3[15];
            for (int i = 0; i < 3; i++)
            {
                axes[i] = a[i];
                axes[3 + i] = b[i];
                for (int j = 0; j < 3; j++) axes[6 + i * 3 + j] = math.cross(a[i], b[j]);
            }

            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            float3 enterAxis = default, offset = body.Center - c;
            var hb = body.HalfExtents;

            foreach (var axis in axes)
            {
                float length = math.length(axis);
                if (length < 1e-6f) continue;

                var l = axis / length;
                float r = math.abs(math.dot(a[0], l)) * h.x + math.abs(math.dot(a[1], l)) * h.y + math.abs(math.dot(a[2], l)) * h.z
                    + math.abs(math.dot(b[0], l)) * hb.x + math.abs(math.dot(b[1], l)) * hb.y + math.abs(math.dot(b[2], l)) * hb.z;
                float s = math.dot(offset, l), v = math.dot(d, l);

                if (math.abs(v) < 1e-9f)
                {
                    if (math.abs(s) > r) return false;
                    continue;
                }

                float t1 = (s - r) / v, t2 = (s + r) / v;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = l;
                }

                exit = math.min(exit, t2);
                if (enter > exit || exit < 0 || enter > 1) return false;
            }

            if (enter < 0)
            {
                if (ray) return false;
                normal = math.normalizesafe(d * -1f, math.up());
                position = ClosestOnBox(c, body.Center, body.Orientation, hb);
                return true;
            }

            t = enter;
            var moved = c + d * t;
            normal = math.dot(moved - body.Center, enterAxis) < 0 ? enterAxis * -1f : enterAxis;
            position = ray ? moved : ClosestOnBox(moved, body.Center, body.Orientation, hb);
            return true;
        }

        /// <summary>Sphere tracing: the distance between the box and the body never shrinks faster than the box moves, so stepping by it cannot pass through.</summary>
        private static bool SweepRounded(in RigidBody body, float3 c, quaternion q, float3 h, float3 d, bool ray, out float t, out float3 position, out float3 normal)
        {
            t = 0;
            position = normal = default;
            float length = math.length(d);

            for (int i = 0; i < 64; i++)
            {
                var moved = c + d * t;
                float distance = BoxSegmentDistance(moved, q, h, body.Vertex0, body.Vertex1, out var onBox, out var onSegment) - body.Radius;

                if (distance <= Tolerance)
                {
                    if (i == 0 && distance < 0 && ray) return false;

                    normal = math.normalizesafe(onBox - onSegment, length > 0 ? d * (-1f / length) : math.up());
                    position = onSegment + normal * body.Radius;
                    return true;
                }

                if (length < 1e-9f) return false;

                t += distance / length;
                if (t > 1) return false;
            }

            return false;
        }

        /// <summary>The distance from a point to a box is convex along a segment, so a golden-section search finds the closest pair.</summary>
        private static float BoxSegmentDistance(float3 c, quaternion q, float3 h, float3 v0, float3 v1, out float3 onBox, out float3 onSegment)
        {
            var p0 = ToLocal(q, v0 - c);
            var p1 = ToLocal(q, v1 - c);
            float lo = 0, hi = 1, u = 0;

            if (math.lengthsq(p1 - p0) > 1e-12f)
            {
                const float golden = 0.618034f;
                float m1 = hi - golden * (hi - lo), m2 = lo + golden * (hi - lo);
                float f1 = PointBoxDistanceSq(math.lerp(p0, p1, m1), h), f2 = PointBoxDistanceSq(math.lerp(p0, p1, m2), h);

                for (int i = 0; i < 32; i++)
                {
                    if (f1 <= f2)
                    {
                        hi = m2;
                        m2 = m1;
                        f2 = f1;
                        m1 = hi - golden * (hi - lo);
                        f1 = PointBoxDistanceSq(math.lerp(p0, p1, m1), h);
                    }
                    else
                    {
                        lo = m1;
                        m1 = m2;
                        f1 = f2;
                        m2 = lo + golden * (hi - lo);
                        f2 = PointBoxDistanceSq(math.lerp(p0, p1, m2), h);
                    }
                }

                u = (lo + hi) * 0.5f;
            }

            var local = math.lerp(p0, p1, u);
            var clamped = Clamp(local, h);
            onSegment = math.lerp(v0, v1, u);
            onBox = c + math.rotate(q, clamped);
            return math.length(local - clamped);
        }

        private static float PointBoxDistanceSq(float3 p, float3 h) => math.lengthsq(p - Clamp(p, h));
    }
}
