/*
 * Returns pooled shapes to the pool for hybrid pedestrians that are out of view and have no
 * DisableUnloadSkinTag. This reverses the tag, transform-copy and world-type changes made by
 * LoadHybridShapeSystem. The Transform component is removed through a begin-simulation command
 * buffer.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [BurstCompile]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial struct UnloadHybridShapeSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithNone<InViewOfCameraTag, DisableUnloadSkinTag>()
                .WithAll<HybridShapeTag, PedestrianCommonSettings>()
                .Build();

            // OnUpdate runs only while some entity matches this query.
            state.RequireForUpdate(updateQuery);
        }

        void ISystem.OnUpdate(ref SystemState state)
        {
            var commandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);
            var timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime;

            foreach (var (transform, result, entity) in
            SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<UnityEngine.Transform>, RefRW<PedestrianCommonSettings>>()
            .WithNone<InViewOfCameraTag, DisableUnloadSkinTag>()
            .WithAll<HybridShapeTag>()
            .WithEntityAccess())
            {
                // This restarts the load interval, so a pedestrian coming back into view waits
                // LoadSkinFrequency before getting a new shape.
                result.ValueRW.LoadSkinTimestamp = timestamp;

                // The GameObject goes back to the pool at once. The component removal is deferred
                // until the command buffer plays back.
                Extensions.ObjectPoolHelper.ReturnToPool(transform.Value.gameObject);
                commandBuffer.RemoveComponent<UnityEngine.Transform>(entity);
                commandBuffer.SetComponentEnabled<HybridShapeTag>(entity, false);
                commandBuffer.SetComponentEnabled<CopyTransformToGameObject>(entity, false);
                commandBuffer.SetSharedComponent(entity, new WorldEntitySharedType(EntityWorldType.PureEntity));
            }
        }
    }
}
