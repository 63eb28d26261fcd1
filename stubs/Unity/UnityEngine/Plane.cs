// Stand-in for UnityEngine.Plane (Unity engine): just what this project calls.
using System;

namespace UnityEngine
{
    public struct Plane
    {
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }

        public Vector3 normal { get; set; }
        public float distance { get; set; }

        // As Unity: false for a parallel ray (enter 0) or a hit behind the origin (enter negative).
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, normal);
            float ndot = -Vector3.Dot(ray.origin, normal) - distance;
            if (MathF.Abs(vdot) < Vector3.kEpsilon)
            {
                enter = 0f;
                return false;
            }

            enter = ndot / vdot;
            return enter > 0f;
        }
    }
}
