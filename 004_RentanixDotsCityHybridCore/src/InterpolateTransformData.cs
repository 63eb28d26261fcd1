using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// A physics body's pose and velocity before the last physics step.
    /// </summary>
    public struct InterpolateTransformData : IComponentData
    {
        public RigidTransform PreviousTransform;
        public PhysicsVelocity PreviousVelocity;
    }
}
