// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Mathematics;

namespace Unity.Physics
{
    public struct BoxGeometry
    {
        public float3 Center;
        public quaternion Orientation;
        /// <summary>Full edge lengths.</summary>
        public float3 Size;
    }
}
