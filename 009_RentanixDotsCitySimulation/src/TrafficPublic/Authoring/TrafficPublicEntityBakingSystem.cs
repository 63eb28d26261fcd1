/*
 * Runs only in baking worlds and switches off the exit-complete and process-exit enableable tags
 * on every entity that carries the public traffic baking tag, prefabs included. The changes are
 * recorded in a temporary command buffer and applied afterwards, so baked vehicles start with both
 * tags disabled.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.TrafficPublic.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class TrafficPublicEntityBakingSystem : SystemBase
    {
        private EntityQuery bakingCarQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            bakingCarQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<TrafficPublicEntityBakingTag>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(this);

            // OnUpdate runs only while at least one tagged entity, prefab or not, exists in the
            // baking world.
            RequireForUpdate(bakingCarQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var buffer = new EntityCommandBuffer(Allocator.Temp);

            foreach (var (_, entity) in SystemAPI.Query<TrafficPublicEntityBakingTag>().WithEntityAccess().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                buffer.SetComponentEnabled<TrafficPublicExitCompleteTag>(entity, false);
                buffer.SetComponentEnabled<TrafficPublicProccessExitTag>(entity, false);
            }

            // Changes are recorded during the query loop and applied together afterwards; the Temp
            // buffer is disposed immediately because it must not outlive this update.
            buffer.Playback(EntityManager);
            buffer.Dispose();
        }
    }
}
