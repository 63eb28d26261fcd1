// Stand-in for Unity.Mathematics (Unity engine): just what this project calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float2
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);

        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);

        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
    }
}
