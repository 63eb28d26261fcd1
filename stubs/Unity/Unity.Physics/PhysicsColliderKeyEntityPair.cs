// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics
{
    /// <summary>The entity a child collider of a compound body came from.</summary>
    public struct PhysicsColliderKeyEntityPair : IBufferElementData
    {
        public Entity Entity;
    }
}
