/*
 * Schedules LoadSkinBoundsJob in parallel every frame over pedestrians whose HasSkinTag is still
 * disabled, whose legacy hybrid skin and camera visibility tags are disabled, and which lack
 * PreventHybridSkinTagTag; the job gets the crowd skin provider and the elapsed time.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(EarlyEventGroup))]
    [BurstCompile, DisableAutoCreation, DisableAutoTypeRegistration]
    public partial struct LoadInitialHybridGPUSkinSystem2 : ISystem
    {
        private EntityQuery npcQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // HasSkinTag, HybridLegacySkinTag and InViewOfCameraTag must exist and be disabled,
            // while GPUSkinTag and the movement event tag only need to exist, enabled or not.
            var queryBuilder = new EntityQueryBuilder(Allocator.Temp)
                .WithAbsent<PreventHybridSkinTagTag>()
                .WithDisabledRW<HasSkinTag>()
                .WithDisabled<HybridLegacySkinTag, InViewOfCameraTag>()
                .WithPresentRW<GPUSkinTag>()
                .WithPresentRW<MovementStateChangedEventTag, Unity.Rendering.MaterialMeshInfo>()
                .WithAllRW<SkinAnimatorData, Unity.Rendering.RenderBounds>();

            npcQuery = queryBuilder.Build(ref state);

            // Update is skipped while nothing matches or the provider singleton is missing, so
            // GetSingleton below cannot fail.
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

            // Chaining on state.Dependency orders the job after earlier writers of these
            // components and makes later systems wait for it.
            state.Dependency = job.ScheduleParallel(npcQuery, state.Dependency);
        }
    }
}
