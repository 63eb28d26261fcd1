/*
 * Schedules LoadSkinBoundsJob in parallel over camera-visible entities whose HasSkinTag and
 * MaterialMeshInfo are still disabled, passing it the crowd skin provider singleton and the
 * elapsed time. The system is not auto-created, so it runs only after being added to a world
 * explicitly.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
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
    public partial struct LoadGPUSkinSystem : ISystem
    {
        private EntityQuery npcQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // Requiring DisableUnloadSkinTag to be absent keeps this query disjoint from the one
            // in LoadPermamentGPUSkinSystem, which requires that tag.
            npcQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
            .WithDisabled<InPermittedRangeTag>()
            .WithNone<DisableUnloadSkinTag>()
            .WithAllRW<SkinAnimatorData, Unity.Rendering.RenderBounds>()
            .WithAllRW<GPUSkinTag>()
            .WithDisabledRW<HasSkinTag, Unity.Rendering.MaterialMeshInfo>()
            .WithAll<InViewOfCameraTag>()
            .WithPresentRW<MovementStateChangedEventTag>()
            .Build(ref state);

            state.RequireForUpdate(npcQuery);
            // Without this, the GetSingleton call in OnUpdate could fail when no provider exists.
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

            state.Dependency = job.ScheduleParallel(npcQuery, state.Dependency);
        }
    }
}
