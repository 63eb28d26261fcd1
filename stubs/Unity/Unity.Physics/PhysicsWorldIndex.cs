// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics
{
    /// <summary>The physics world a body belongs to; only world 0 is built and stepped.</summary>
    public struct PhysicsWorldIndex : ISharedComponentData
    {
        public uint Value;

        public PhysicsWorldIndex(uint worldIndex = 0)
        {
            Value = worldIndex;
        }
    }
}
