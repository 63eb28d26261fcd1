/*
 * Runs during baking and hands each entity tagged with CustomBakingTag, prefabs included, to a
 * subclass's Bake, which records its changes into a shared temporary command buffer. The buffer is
 * played back once all entities have been visited. Subclasses can override OnUpdateBegin to
 * prepare state before each pass.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public abstract partial class PedestrianEntityCustomBakingSystemBase : SystemBase
    {
        private EntityQuery npcBakingQuery;

        protected abstract void Bake(ref EntityCommandBuffer commandBuffer, Entity entity);

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            npcBakingQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<CustomBakingTag>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(this);

            // The system only updates while at least one tagged entity exists.
            RequireForUpdate(npcBakingQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var buffer = new EntityCommandBuffer(Allocator.Temp);
            OnUpdateBegin();

            // IncludePrefab is needed because prefab entities are otherwise left out of queries.
            foreach (var (_, entity) in SystemAPI.Query<CustomBakingTag>().WithOptions(EntityQueryOptions.IncludePrefab).WithEntityAccess())
            {
                Bake(ref buffer, entity);
            }

            // Changes are applied only after the loop, so structural edits never disturb the
            // iteration.
            buffer.Playback(EntityManager);
            buffer.Dispose();
        }

        protected virtual void OnUpdateBegin()
        {
        }
    }
}
