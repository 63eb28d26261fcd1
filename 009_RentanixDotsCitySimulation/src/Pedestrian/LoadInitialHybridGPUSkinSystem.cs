/*
 * Schedules LoadSkinBoundsJob over entities that have HybridLegacySkinTag enabled while HasSkinTag
 * is still disabled. The job gets the crowd skin provider singleton, the elapsed time and
 * ForceDisableUpdate set to true. The system updates only when that query matches and the provider
 * singleton exists.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Rendering;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [BurstCompile]
    [UpdateInGroup(typeof(EarlyEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct LoadInitialHybridGPUSkinSystem : ISystem
    {
        private EntityQuery npcQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // WithPresentRW matches GPUSkinTag, MaterialMeshInfo and the movement event tag
            // whether they are enabled or not, so the job can switch them either way.
            EntityQueryBuilder builder = new EntityQueryBuilder(Allocator.Temp)
                .WithDisabledRW<HasSkinTag>()
                .WithPresentRW<MovementStateChangedEventTag, MaterialMeshInfo>()
                .WithAllRW<SkinAnimatorData, RenderBounds>()
                .WithAll<HybridLegacySkinTag>()
                .WithPresentRW<GPUSkinTag>();

            EntityQuery query = state.GetEntityQuery(builder);

            this.npcQuery = query;
            state.RequireForUpdate(npcQuery);
            state.RequireForUpdate<CrowdSkinProviderSystem.Singleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var crowdSkinProvider = SystemAPI.GetSingleton<CrowdSkinProviderSystem.Singleton>();

            // The job is chained on state.Dependency, so it runs after earlier work on these
            // components.
            state.Dependency = new LoadSkinBoundsJob()
            {
                CrowdSkinProvider = crowdSkinProvider,
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
                ForceDisableUpdate = true
            }.Schedule(npcQuery, state.Dependency);
        }
    }
}
