/*
 * Runs the same LoadSkinBoundsJob as LoadInitialHybridGPUSkinSystem2, but only for entities that
 * carry PreventHybridSkinTagTag, and with InViewOfCameraTag left out of the query, so camera
 * visibility does not gate these entities.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(EarlyEventGroup))]
    [BurstCompile, DisableAutoCreation, DisableAutoTypeRegistration]
    public partial struct LoadInitialHybridGPUSkinSystem3 : ISystem
    {
        private EntityQuery npcQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // The other filters match LoadInitialHybridGPUSkinSystem2: HasSkinTag and
            // HybridLegacySkinTag disabled, GPUSkinTag present in either state.
            var queryBuilder = new EntityQueryBuilder(Allocator.Temp)
                .WithDisabledRW<HasSkinTag>()
                .WithDisabled<HybridLegacySkinTag>()
                .WithPresentRW<GPUSkinTag>()
                .WithPresentRW<MovementStateChangedEventTag, Unity.Rendering.MaterialMeshInfo>()
                .WithAllRW<SkinAnimatorData, Unity.Rendering.RenderBounds>()
                .WithAll<PreventHybridSkinTagTag>();

            npcQuery = queryBuilder.Build(ref state);

            // Skips the update when nothing matches or the crowd skin singleton is not yet
            // created.
            state.RequireForUpdate(npcQuery);
            state.RequireForUpdate<CrowdSkinProviderSystem.Singleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var crowdSkinProvider = SystemAPI.GetSingleton<CrowdSkinProviderSystem.Singleton>();

            var job = new LoadSkinBoundsJob()
            {
                CrowdSkinProvider = crowdSkinProvider,
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime
            };

            // The parallel job runs after earlier jobs touching these components, and later
            // systems wait on it.
            state.Dependency = job.ScheduleParallel(npcQuery, state.Dependency);
        }
    }
}
