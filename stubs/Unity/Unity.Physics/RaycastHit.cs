// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    public struct RaycastHit
    {
        /// <summary>How far along the ray, 0 at Start and 1 at End.</summary>
        public float Fraction;
        public float3 Position;
        public float3 SurfaceNormal;
        public int RigidBodyIndex;
        public Entity Entity;
    }
}
