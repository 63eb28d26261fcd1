// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Mathematics;

namespace Unity.Physics
{
    /// <summary>The segment between the two vertices, widened by the radius.</summary>
    public struct CapsuleGeometry
    {
        public float3 Vertex0;
        public float3 Vertex1;
        public float Radius;
    }
}
