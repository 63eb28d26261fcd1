/*
 * Schedules the same LoadSkinBoundsJob as LoadGPUSkinSystem, but over entities carrying
 * DisableUnloadSkinTag, regardless of camera visibility or permitted range. It runs in
 * EarlyEventGroup only once added to a world explicitly and once matching entities and the crowd
 * skin provider singleton exist.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.DotsCity.Simulation.Systems;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(EarlyEventGroup))]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct LoadPermamentGPUSkinSystem : ISystem
    {
        private EntityQuery npcQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // MovementStateChangedEventTag is matched whether enabled or not, so its enabled state
            // never filters the entities.
            npcQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
            .WithAllRW<SkinAnimatorData, Unity.Rendering.RenderBounds>()
            .WithAllRW<GPUSkinTag>()
            .WithDisabledRW<HasSkinTag, Unity.Rendering.MaterialMeshInfo>()
            .WithAll<DisableUnloadSkinTag>()
            .WithPresentRW<MovementStateChangedEventTag>()
            .Build(ref state);

            state.RequireForUpdate(npcQuery);
            state.RequireForUpdate<CrowdSkinProviderSystem.Singleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new LoadSkinBoundsJob()
            {
                CrowdSkinProvider = SystemAPI.GetSingleton<CrowdSkinProviderSystem.Singleton>(),
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
            };

            // Chaining onto state.Dependency orders the job after earlier scheduled jobs that
            // touch these components.
            state.Dependency = job.ScheduleParallel(npcQuery, state.Dependency);
        }
    }
}
