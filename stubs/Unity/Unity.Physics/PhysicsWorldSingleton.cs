// Stand-in for Unity.Physics (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics
{
    /// <summary>Kept on the PhysicsInitializeGroup's system entity, rebuilt at each physics step.</summary>
    public struct PhysicsWorldSingleton : IComponentData
    {
        public PhysicsWorld PhysicsWorld;
    }
}
