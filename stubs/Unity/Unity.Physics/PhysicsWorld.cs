// Stand-in for Unity.Physics (Unity engine): just what this project calls.
namespace Unity.Physics
{
    public struct PhysicsWorld
    {
        public CollisionWorld CollisionWorld;

        /// <summary>The bodies with a PhysicsVelocity, which the simulation moves and ExportPhysicsWorld writes back.</summary>
        internal MotionData[] Motions;
    }
}
