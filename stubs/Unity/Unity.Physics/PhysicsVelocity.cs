// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    /// <summary>A body's velocity; the body moves by it each physics step. Angular is about the body's own axes.</summary>
    public struct PhysicsVelocity : IComponentData
    {
        public float3 Linear;
        public float3 Angular;
    }
}
