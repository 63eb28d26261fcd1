// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Mathematics;

namespace Unity.Physics
{
    public struct SphereGeometry
    {
        public float3 Center;
        public float Radius;
    }
}
