// Stand-in for Unity.Mathematics (Unity engine): just what this project calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct uint2
    {
        public uint x;
        public uint y;

        public uint2(uint x, uint y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
