// Stand-in for Unity.Mathematics (Unity engine): just what this project calls.
using System;

#pragma warning disable CS8981 // Unity's lower-case type names

namespace Unity.Mathematics
{
    /// <summary>Rotation as x, y, z, w; Unity's left-handed, Y-up conventions.</summary>
    [Serializable]
    public struct quaternion
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public static quaternion AxisAngle(float3 axis, float angle)
        {
            math.sincos(0.5f * angle, out float s, out float c);
            return new quaternion(new float4(axis * s, c));
        }

        public static quaternion RotateX(float angle)
        {
            math.sincos(0.5f * angle, out float s, out float c);
            return new quaternion(s, 0f, 0f, c);
        }

        public static quaternion RotateY(float angle)
        {
            math.sincos(0.5f * angle, out float s, out float c);
            return new quaternion(0f, s, 0f, c);
        }

        /// <summary>Forward and up must be normalized and not parallel.</summary>
        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 t = math.normalize(math.cross(up, forward));
            return FromBasis(t, math.cross(forward, t), forward);
        }

        /// <summary>Returns identity when forward or up is zero, infinite or NaN, or they are parallel.</summary>
        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float forwardLengthSq = math.dot(forward, forward);
            float upLengthSq = math.dot(up, up);
            forward *= 1f / MathF.Sqrt(forwardLengthSq);
            up *= 1f / MathF.Sqrt(upLengthSq);
            float3 t = math.cross(up, forward);
            float tLengthSq = math.dot(t, t);
            t *= 1f / MathF.Sqrt(tLengthSq);
            float mn = math.min(math.min(forwardLengthSq, upLengthSq), tLengthSq);
            float mx = math.max(math.max(forwardLengthSq, upLengthSq), tLengthSq);
            bool accept = mn > 1e-35f && mx < 1e35f && float.IsFinite(forwardLengthSq) && float.IsFinite(upLengthSq) && float.IsFinite(tLengthSq);
            return accept ? FromBasis(t, math.cross(forward, t), forward) : identity;
        }

        // Unit rotation whose matrix has the (orthonormal) columns c0, c1, c2 (Shepperd's method).
        private static quaternion FromBasis(float3 c0, float3 c1, float3 c2) => math.normalize(new quaternion(Shepperd(c0, c1, c2)));

        private static float4 Shepperd(float3 c0, float3 c1, float3 c2)
        {
            float trace = c0.x + c1.y + c2.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new float4((c1.z - c2.y) / s, (c2.x - c0.z) / s, (c0.y - c1.x) / s, 0.25f * s);
            }
            if (c0.x > c1.y && c0.x > c2.z)
            {
                float s = MathF.Sqrt(1f + c0.x - c1.y - c2.z) * 2f;
                return new float4(0.25f * s, (c1.x + c0.y) / s, (c2.x + c0.z) / s, (c1.z - c2.y) / s);
            }
            if (c1.y > c2.z)
            {
                float s = MathF.Sqrt(1f + c1.y - c0.x - c2.z) * 2f;
                return new float4((c1.x + c0.y) / s, 0.25f * s, (c2.y + c1.z) / s, (c2.x - c0.z) / s);
            }
            float s2 = MathF.Sqrt(1f + c2.z - c0.x - c1.y) * 2f;
            return new float4((c2.x + c0.z) / s2, (c2.y + c1.z) / s2, 0.25f * s2, (c0.y - c1.x) / s2);
        }
    }
}
