// Stand-in for Unity.Mathematics (Unity engine): just what this project calls.
using System;

#pragma warning disable CS8981 // Unity's lower-case type names

namespace Unity.Mathematics
{
    public static class math
    {
        private const float FLT_MIN_NORMAL = 1.175494351e-38f;
        public const float PI = 3.14159265358979323846f;

        public static int abs(int x) => x < 0 ? -x : x;
        public static float abs(float x) => MathF.Abs(x);
        public static float atan(float x) => MathF.Atan(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float sign(float x) => x > 0 ? 1f : x < 0 ? -1f : 0f;
        public static float3 abs(float3 x) => new float3(MathF.Abs(x.x), MathF.Abs(x.y), MathF.Abs(x.z));

        public static int min(int x, int y) => x < y ? x : y;
        public static long min(long x, long y) => x < y ? x : y;
        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;
        public static int max(int x, int y) => x > y ? x : y;
        public static long max(long x, long y) => x > y ? x : y;
        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));

        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float3 saturate(float3 x) => new float3(saturate(x.x), saturate(x.y), saturate(x.z));

        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);
        public static float unlerp(float a, float b, float x) => (x - a) / (b - a);

        public static float floor(float x) => MathF.Floor(x);
        public static float ceil(float x) => MathF.Ceiling(x);
        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float radians(float x) => x * 0.0174532925f;
        public static bool isnan(float x) => float.IsNaN(x);

        public static void sincos(float x, out float s, out float c)
        {
            s = MathF.Sin(x);
            c = MathF.Cos(x);
        }

        public static uint3 asuint(float3 x) => new uint3(BitConverter.SingleToUInt32Bits(x.x), BitConverter.SingleToUInt32Bits(x.y), BitConverter.SingleToUInt32Bits(x.z));

        public static float dot(float2 x, float2 y) => x.x * y.x + x.y * y.y;
        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float dot(quaternion a, quaternion b) => a.value.x * b.value.x + a.value.y * b.value.y + a.value.z * b.value.z + a.value.w * b.value.w;
        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);

        public static float length(float3 x) => MathF.Sqrt(dot(x, x));
        public static float lengthsq(float3 x) => dot(x, x);
        public static float distance(float3 x, float3 y) => length(y - x);
        public static float distancesq(float2 x, float2 y) => dot(y - x, y - x);
        public static float distancesq(float3 x, float3 y) => lengthsq(y - x);

        public static float3 normalize(float3 x) => x * (1f / MathF.Sqrt(dot(x, x)));
        public static quaternion normalize(quaternion q) => new quaternion(q.value * (1f / MathF.Sqrt(dot(q, q))));

        /// <summary>Returns defaultvalue when x is too short to normalize.</summary>
        public static float3 normalizesafe(float3 x, float3 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > FLT_MIN_NORMAL ? x * (1f / MathF.Sqrt(len)) : defaultvalue;
        }

        public static float3 up() => new float3(0f, 1f, 0f);
        public static float3 down() => new float3(0f, -1f, 0f);
        public static float3 forward() => new float3(0f, 0f, 1f);
        public static float3 right() => new float3(1f, 0f, 0f);

        public static float3 rotate(quaternion q, float3 v)
        {
            float3 qv = q.value.xyz;
            float3 t = 2f * cross(qv, v);
            return v + q.value.w * t + cross(qv, t);
        }

        public static float3 mul(quaternion q, float3 v) => rotate(q, v);

        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z,
                p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        public static RigidTransform mul(RigidTransform a, RigidTransform b) => new RigidTransform(mul(a.rot, b.rot), transform(a, b.pos));
        public static float3 transform(RigidTransform a, float3 pos) => rotate(a.rot, pos) + a.pos;

        public static quaternion nlerp(quaternion q1, quaternion q2, float t)
        {
            float4 v2 = dot(q1, q2) < 0f ? -q2.value : q2.value;
            return normalize(new quaternion(q1.value + (v2 + -q1.value) * t));
        }

        public static quaternion slerp(quaternion q1, quaternion q2, float t)
        {
            float dt = dot(q1, q2);
            if (dt < 0f)
            {
                dt = -dt;
                q2.value = -q2.value;
            }
            if (dt < 0.9995f)
            {
                float angle = MathF.Acos(dt);
                float s = 1f / MathF.Sqrt(1f - dt * dt);
                return new quaternion(q1.value * (MathF.Sin(angle * (1f - t)) * s) + q2.value * (MathF.Sin(angle * t) * s));
            }
            return nlerp(q1, q2, t);
        }

        /// <summary>
        /// Unity's math.hash stops at the weighted sum plus the constant, but both overloads here
        /// also pass that sum through mix, so this stub's hash values differ from Unity's for the
        /// same input.
        /// </summary>
        public static uint hash(uint2 v) => mix(v.x * 0x4473BBB1u + v.y * 0xCBA11D5Fu + 0x685835CFu);
        public static uint hash(uint4 v) => mix(v.x * 0xB492BF51u + v.y * 0x590E864Fu + v.z * 0xF6C4E5BBu + v.w * 0x7A3C7E13u + 0xC4B5C9A1u);

        // Final avalanche so nearby inputs spread over all bits.
        private static uint mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            return h ^ (h >> 16);
        }
    }
}
