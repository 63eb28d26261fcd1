// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    public struct ColliderCastHit
    {
        /// <summary>How far along the cast the shape first touches, 0 at its start and 1 at its full distance.</summary>
        public float Fraction;
        public float3 Position;
        public float3 SurfaceNormal;
        public int RigidBodyIndex;
        public Entity Entity;
    }
}
