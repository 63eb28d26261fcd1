// Stand-in for Unity.Physics.Systems (Unity engine): just what this project calls.
using Unity.Entities;
using Unity.Transforms;

namespace Unity.Physics.Systems
{
    /// <summary>Writes the stepped poses and velocities of world 0 back to LocalTransform and PhysicsVelocity.</summary>
    [UpdateInGroup(typeof(PhysicsSystemGroup))]
    [UpdateAfter(typeof(PhysicsSimulationGroup))]
    public struct ExportPhysicsWorld : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            var manager = state.EntityManager;

            foreach (var motion in SystemAPI.GetSingleton<PhysicsWorldSingleton>().PhysicsWorld.Motions)
            {
                if (!manager.Exists(motion.Entity) || !manager.HasComponent<LocalTransform>(motion.Entity) || !manager.HasComponent<PhysicsVelocity>(motion.Entity)) continue;

                var transform = manager.GetComponentData<LocalTransform>(motion.Entity);
                transform.Position = motion.Position;
                transform.Rotation = motion.Rotation;
                manager.SetComponentData(motion.Entity, transform);
                manager.SetComponentData(motion.Entity, motion.Velocity);
            }
        }
    }
}
