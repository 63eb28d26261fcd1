// Stand-in for Unity.Physics.Systems (Unity engine): just what this project calls.
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace Unity.Physics.Systems
{
    /// <summary>
    /// Builds physics world 0, before the systems of the group run: the bodies with a PhysicsVelocity move (their LocalTransform
    /// is their pose), and every body with a PhysicsCollider can be hit by casts. A body without a PhysicsWorldIndex is in world 0.
    /// </summary>
    [UpdateInGroup(typeof(PhysicsSystemGroup), OrderFirst = true)]
    public class PhysicsInitializeGroup : ComponentSystemGroup
    {
        private EntityQuery movingQuery;
        private EntityQuery staticQuery;

        protected override void OnCreate()
        {
            movingQuery = GetEntityQuery(new EntityQueryBuilder(Allocator.Temp).WithAll<PhysicsVelocity, LocalTransform>());
            staticQuery = GetEntityQuery(new EntityQueryBuilder(Allocator.Temp).WithAll<PhysicsCollider>().WithAny<LocalTransform, LocalToWorld>().WithNone<PhysicsVelocity>());
            EntityManager.AddComponentData(SystemHandle, new PhysicsWorldSingleton { PhysicsWorld = new PhysicsWorld { CollisionWorld = new CollisionWorld { Bodies = new RigidBody[0] }, Motions = new MotionData[0] } });
        }

        protected override void OnUpdate()
        {
            var manager = EntityManager;
            var bodies = new List<RigidBody>();
            var motions = new List<MotionData>();

            foreach (var entity in movingQuery.ToEntityArray(Allocator.Temp))
            {
                if (!InWorldZero(manager, entity)) continue;

                var transform = manager.GetComponentData<LocalTransform>(entity);
                bool dynamic = manager.HasComponent<PhysicsMass>(entity) && manager.GetComponentData<PhysicsMass>(entity).InverseMass != 0;
                motions.Add(new MotionData
                {
                    Entity = entity,
                    Position = transform.Position,
                    Rotation = transform.Rotation,
                    Velocity = manager.GetComponentData<PhysicsVelocity>(entity),
                    Damping = dynamic && manager.HasComponent<PhysicsDamping>(entity) ? manager.GetComponentData<PhysicsDamping>(entity) : default,
                });
                AddBody(manager, bodies, entity, transform);
            }

            foreach (var entity in staticQuery.ToEntityArray(Allocator.Temp))
            {
                if (!InWorldZero(manager, entity)) continue;

                bool local = manager.HasComponent<LocalTransform>(entity) && !manager.HasComponent<Parent>(entity);
                AddBody(manager, bodies, entity, local ? manager.GetComponentData<LocalTransform>(entity) : manager.GetComponentData<LocalToWorld>(entity).World);
            }

            var world = new PhysicsWorld { CollisionWorld = new CollisionWorld { Bodies = bodies.ToArray() }, Motions = motions.ToArray() };
            SystemAPI.SetSingleton(new PhysicsWorldSingleton { PhysicsWorld = world });
            base.OnUpdate();
        }

        /// <summary>
        /// A body without a PhysicsWorldIndex counts as world 0 in this stub, unlike Unity Physics,
        /// whose build queries require PhysicsWorldIndex, so such an entity joins no physics world
        /// there.
        /// </summary>
        private static bool InWorldZero(EntityManager manager, Entity entity) =>
            !manager.HasComponent<PhysicsWorldIndex>(entity) || manager.GetSharedComponent<PhysicsWorldIndex>(entity).Value == 0;

        private static void AddBody(EntityManager manager, List<RigidBody> bodies, Entity entity, LocalTransform pose)
        {
            if (!manager.HasComponent<PhysicsCollider>(entity)) return;

            var collider = manager.GetComponentData<PhysicsCollider>(entity).Value;
            if (collider.IsCreated) bodies.Add(RigidBody.Place(entity, collider.Value, pose.Position, pose.Rotation, pose.Scale));
        }
    }
}
