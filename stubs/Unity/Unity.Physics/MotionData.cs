// Stand-in for Unity.Physics (Unity engine): a moving body of world 0 as the simulation steps it.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    internal struct MotionData
    {
        public Entity Entity;
        public float3 Position;
        public quaternion Rotation;
        public PhysicsVelocity Velocity;
        public PhysicsDamping Damping;
    }
}
