// Stand-in for Unity.Burst.Intrinsics (Unity engine): just what this project calls.
namespace Unity.Burst.Intrinsics
{
    /// <summary>128-bit value; IJobChunk passes the chunk's enabled-entity mask in it (bit i = entity i).</summary>
    public struct v128
    {
        public ulong ULong0;
        public ulong ULong1;
    }
}
