/*
 * During baking, this sets the starting CullStateComponent state of every entity that carries
 * CullStateBakingTag, prefabs included. The choice follows the singleton culling config: if
 * culling is off, entities start in view of the camera; otherwise poolable entities start close to
 * the camera and the rest stay uninitialized. Tag enable changes are queued in a command buffer
 * and applied once iteration ends.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Core.Authoring
{
    /// <summary>
    /// Based on the culling config initalizes the <see cref="CullStateComponent"/> of an entity to default state.
    /// </summary>
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem, WorldSystemFilterFlags.Default)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class CullStateBakingSystem : SystemBase
    {
        /// <summary>
        /// Only gates updates; the loop in OnUpdate builds its own query with the same filters.
        /// </summary>
        private EntityQuery updateQuery;

        /// <inheritdoc/>
        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            updateQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<CullStateBakingTag>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(this);

            // The system skips OnUpdate unless the config singleton exists and at least one tagged
            // entity matches.
            RequireForUpdate<CullSystemConfigReference>();
            RequireForUpdate(updateQuery);
        }

        /// <inheritdoc/>
        [Preserve]
        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Allocator.Temp);
            var cullSystemConfigReference = SystemAPI.GetSingleton<CullSystemConfigReference>();

            foreach (var (cullStateComponentRW, entity) in SystemAPI.Query<RefRW<CullStateComponent>>().WithEntityAccess().WithAll<CullStateBakingTag>().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                // This is a local copy, so edits only stick once they are written back after the
                // branches.
                var cullStateComponent = cullStateComponentRW.ValueRW;

                // With culling disabled, every entity is treated as visible, and the range and
                // culled-event tags are turned off.
                if (!cullSystemConfigReference.Config.Value.HasCull)
                {
                    cullStateComponent.State = CullState.InViewOfCamera;
                    ecb.SetComponentEnabled<InPermittedRangeTag>(entity, false);
                    ecb.SetComponentEnabled<CulledEventTag>(entity, false);

                    // PreInitInCameraTag is optional, so it is disabled only on entities that have
                    // it.
                    if (EntityManager.HasComponent<PreInitInCameraTag>(entity))
                    {
                        ecb.SetComponentEnabled<PreInitInCameraTag>(entity, false);
                    }
                }
                else if (EntityManager.HasComponent<PoolableTag>(entity))
                {
                    cullStateComponent.State = CullState.CloseToCamera;
                    ecb.SetComponentEnabled<InViewOfCameraTag>(entity, false);
                    ecb.SetComponentEnabled<CulledEventTag>(entity, false);

                    if (EntityManager.HasComponent<PreInitInCameraTag>(entity))
                    {
                        ecb.SetComponentEnabled<PreInitInCameraTag>(entity, false);
                    }
                }
                else
                {
                    cullStateComponent.State = CullState.Uninitialized;
                }

                cullStateComponentRW.ValueRW = cullStateComponent;
            }

            // Queued enable changes are applied only here, after the query loop has finished.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
