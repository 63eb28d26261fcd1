// Stand-in for UnityEngine.Random (Unity engine): a xorshift128 generator, seeded by InitState.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static uint s_x, s_y, s_z, s_w;

        static Random()
        {
            InitState(Environment.TickCount);
        }

        public static void InitState(int seed)
        {
            s_x = (uint)seed;
            s_y = s_x * 1812433253u + 1u;
            s_z = s_y * 1812433253u + 1u;
            s_w = s_z * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = s_x ^ (s_x << 11);
            s_x = s_y;
            s_y = s_z;
            s_z = s_w;
            return s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
        }

        // Max is exclusive, as Unity's integer Range; equal bounds give min.
        public static int Range(int minInclusive, int maxExclusive)
        {
            // Unity throws if this is called off the main thread. This stub makes no thread check.
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }

            long span = (long)maxExclusive - minInclusive;
            long offset = (long)(Next() % (ulong)Math.Abs(span));
            return (int)(span > 0 ? minInclusive + offset : minInclusive - offset);
        }
    }
}
