// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics
{
    /// <summary>Velocity lost per second, as a fraction, by dynamic bodies.</summary>
    public struct PhysicsDamping : IComponentData
    {
        public float Linear;
        public float Angular;
    }
}
