// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics
{
    /// <summary>A zero inverse mass, or no PhysicsMass at all, makes a moving body kinematic: it moves but is not damped.</summary>
    public struct PhysicsMass : IComponentData
    {
        public float InverseMass;
    }
}
