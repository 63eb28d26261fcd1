// Stand-in for Unity.Mathematics (Unity engine): just what this project calls.
using System;

namespace Unity.Mathematics
{
    /// <summary>Xorshift32 generator; the seed (and so the state) must not be zero.</summary>
    [Serializable]
    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            state = seed;
            if (state == 0)
            {
                throw new ArgumentException("Seed must be non-zero");
            }
            NextState();
        }

        /// <summary>Uniform in [min, max).</summary>
        public int NextInt(int min, int max)
        {
            uint range = (uint)(max - min);
            return (int)((NextState() * (ulong)range) >> 32) + min;
        }

        /// <summary>Uniform in [min, max).</summary>
        public float NextFloat(float min, float max) => NextFloat() * (max - min) + min;

        /// <summary>Each component uniform in [min, max).</summary>
        public float3 NextFloat3(float3 min, float3 max)
        {
            float x = NextFloat();
            float y = NextFloat();
            return new float3(x, y, NextFloat()) * (max - min) + min;
        }

        /// <summary>A unit vector at a uniform angle.</summary>
        public float2 NextFloat2Direction()
        {
            math.sincos(NextFloat(0f, 2f * math.PI), out float s, out float c);
            return new float2(c, s);
        }

        /// <summary>Uniform in [min, max).</summary>
        public double NextDouble(double min, double max)
        {
            ulong sx = ((ulong)NextState() << 20) ^ NextState();
            return (BitConverter.UInt64BitsToDouble(0x3ff0000000000000ul | sx) - 1.0) * (max - min) + min;
        }

        /// <summary>Uniform in [0, 1).</summary>
        public float NextFloat() => BitConverter.UInt32BitsToSingle(0x3f800000u | (NextState() >> 9)) - 1f;

        private uint NextState()
        {
            if (state == 0)
            {
                throw new ArgumentException("Invalid state 0. Random object has not been properly initialized");
            }
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }
    }
}
