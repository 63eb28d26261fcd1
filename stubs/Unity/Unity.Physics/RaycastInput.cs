// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Mathematics;

namespace Unity.Physics
{
    public struct RaycastInput
    {
        public float3 Start;
        public float3 End;
        public CollisionFilter Filter;
    }
}
