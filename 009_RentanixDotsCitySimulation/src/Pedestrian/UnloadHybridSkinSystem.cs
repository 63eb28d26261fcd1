/*
 * Strips the hybrid GameObject skin from pedestrians that are out of camera view and allowed to
 * unload, returning it to a pool. The entity is then switched back to a pure-entity type. Every
 * change except the timestamp write is queued on a command buffer.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [BurstCompile]
    public partial struct UnloadHybridSkinSystem : ISystem
    {
        /// <summary>
        /// Same filter as the loop in OnUpdate; it is used only so the system skips updates when
        /// nothing matches.
        /// </summary>
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithAll<HasSkinTag, HybridLegacySkinTag, PedestrianCommonSettings>()
                .WithNone<InViewOfCameraTag, DisableUnloadSkinTag>()
                .Build();

            state.RequireForUpdate(updateQuery);
        }

        /// <summary>
        /// Not Burst-compiled because it reads managed Transform components and touches
        /// GameObjects.
        /// </summary>
        public void OnUpdate(ref SystemState state)
        {
            // Removing components inside the foreach would invalidate iteration, so these
            // structural changes are deferred until the begin-simulation buffer plays back.
            var ecb = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>()
                .CreateCommandBuffer(state.WorldUnmanaged);

            var elapsedTime = (float)state.WorldUnmanaged.Time.ElapsedTime;

            foreach (var (transform, common, entity) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<Transform>, RefRW<PedestrianCommonSettings>>()
                .WithAll<HasSkinTag, HybridLegacySkinTag>()
                .WithNone<InViewOfCameraTag, DisableUnloadSkinTag>()
                .WithEntityAccess())
            {
                common.ValueRW.LoadSkinTimestamp = elapsedTime;

                transform.Value.gameObject.ReturnToPool();

                ecb.RemoveComponent<Transform>(entity);
                ecb.RemoveComponent<Animator>(entity);
                // Because the queries require HasSkinTag, disabling it drops the entity from both
                // until the tag is re-enabled.
                ecb.SetComponentEnabled<HasSkinTag>(entity, false);
                ecb.SetComponentEnabled<CopyTransformToGameObject>(entity, false);
                ecb.SetSharedComponent(entity, new WorldEntitySharedType(EntityWorldType.PureEntity));
            }
        }
    }
}
