/*
 * During baking, strips the physics components from every entity that carries RemovePhysicsTag,
 * including disabled ones, by recording the removals in a command buffer and playing it back in
 * one pass.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;
using Unity.Scenes;

namespace Rentanix.DotsCity.Common.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(PostBakingSystemGroup))]
    public partial class RemovePhysicsBakingSystem : SystemBase
    {
        EntityQuery bakingQuery;

        protected override void OnCreate()
        {
            base.OnCreate();

            // The query includes disabled entities so that RequireForUpdate below counts them too;
            // without this option the system would not update when the only tagged entities are
            // disabled.
            bakingQuery = new EntityQueryBuilder(Allocator.Temp)
                            .WithAll<RemovePhysicsTag>()
                            .WithOptions(EntityQueryOptions.IncludeDisabledEntities)
                            .Build(this);

            RequireForUpdate(bakingQuery);
        }

        protected override void OnUpdate()
        {
            EntityCommandBuffer entityCommandBuffer = new EntityCommandBuffer(Allocator.Temp);

            foreach (var (removePhysicsTag, entity) in SystemAPI.Query<RemovePhysicsTag>().WithEntityAccess().WithOptions(EntityQueryOptions.IncludeDisabledEntities))
            {
                entityCommandBuffer.RemoveComponent<PhysicsVelocity>(entity);
                entityCommandBuffer.RemoveComponent<PhysicsMass>(entity);
                entityCommandBuffer.RemoveComponent<PhysicsCollider>(entity);
                entityCommandBuffer.RemoveComponent<PhysicsColliderKeyEntityPair>(entity);
                entityCommandBuffer.RemoveComponent<PhysicsDamping>(entity);
                entityCommandBuffer.RemoveComponent<PhysicsWorldIndex>(entity);
            }

            // Removals are recorded during the foreach and applied only here, because structural
            // changes made while iterating would invalidate the query enumeration.
            entityCommandBuffer.Playback(EntityManager);
            entityCommandBuffer.Dispose();
        }
    }
}
