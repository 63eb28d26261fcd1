// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics
{
    public struct PhysicsCollider : IComponentData
    {
        public BlobAssetReference<Collider> Value;
    }
}
