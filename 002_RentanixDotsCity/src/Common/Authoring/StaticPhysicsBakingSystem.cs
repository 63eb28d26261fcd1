/*
 * Runs during baking. It finds every entity that has BakingStaticPhysicsData, prefabs included,
 * and adds the cull component set from CullComponentsExtension to each one. The Hide cull-state
 * variant is used when PreinitEnabling is set. The changes are recorded in a temporary command
 * buffer and applied after the loop.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Authoring;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Common.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem, WorldSystemFilterFlags.Default)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class StaticPhysicsBakingSystem : SystemBase
    {
        private EntityQuery bakingQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            bakingQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithAll<BakingStaticPhysicsData>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(this);

            // OnUpdate is skipped entirely while no entity matches the query.
            RequireForUpdate(bakingQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // Adding components directly inside the query loop would change the entities being
            // iterated, so the changes are deferred and played back afterwards.
            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            foreach (var (data, entity) in SystemAPI.Query<BakingStaticPhysicsData>().WithEntityAccess().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                if (!data.PreinitEnabling)
                {
                    ecb.AddComponent(entity, CullComponentsExtension.GetComponentSet());
                }
                else
                {
                    ecb.AddComponent(entity, CullComponentsExtension.GetComponentSet(CullStateList.Hide));
                }
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
