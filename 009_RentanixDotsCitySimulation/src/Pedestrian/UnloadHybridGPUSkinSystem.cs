/*
 * Runs HybridGPUUnloadJob synchronously on the main thread over pedestrians that use the legacy
 * hybrid skin, have GPU skinning and camera visibility disabled, and are in permitted range or
 * pre-initialised in camera. The job reads the animator data and crowd skin singletons and the tag
 * lookups, then records its structural changes into a command buffer that the base system hands on
 * after the run.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [DisableAutoCreation, DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    public partial class UnloadHybridGPUSkinSystem : BeginSimulationSystemBase
    {
        private EntityQuery updateQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // Entities flagged with PreventHybridSkinTagTag are excluded. WithAny admits an entity
            // having either range tag. Transform and Animator are managed components, so matching
            // entities have a companion GameObject.
            var queryBuilder = new EntityQueryBuilder(Allocator.Temp)
                .WithAbsent<PreventHybridSkinTagTag>()
                .WithDisabled<InViewOfCameraTag, GPUSkinTag>()
                .WithAny<InPermittedRangeTag, PreInitInCameraTag>()
                .WithAllRW<SkinUpdateComponent, PedestrianCommonSettings>() // Common
                .WithAllRW<AnimationStateComponent>()
                .WithAll<HybridLegacySkinTag, UnityEngine.Transform, UnityEngine.Animator, SkinAnimatorData, StateComponent>(); // Particular

            // RequireMatchingQueriesForUpdate and RequireForUpdate(updateQuery) both keep the
            // system idle while this query is empty.
            updateQuery = queryBuilder.Build(this);

            // Also needs the animator data singleton and the crowd skin singleton read in the update.
            RequireForUpdate(updateQuery);
            RequireForUpdate<AnimatorDataProviderSystem.Singleton>();
            RequireForUpdate<CrowdSkinProviderSystem.Singleton>();
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var cb = GetCommandBuffer();
            var animatorDataProvider = SystemAPI.GetSingleton<AnimatorDataProviderSystem.Singleton>();
            var crowdSkinProvider = SystemAPI.GetSingleton<CrowdSkinProviderSystem.Singleton>();

            var job = new HybridGPUUnloadJob()
            {
                CommandBuffer = cb,
                AnimatorDataProvider = animatorDataProvider,
                CrowdSkinProvider = crowdSkinProvider,
                CustomAnimatorStateTagLookup = SystemAPI.GetComponentLookup<CustomAnimatorStateTag>(true),
                TakenAnimationDataLookup = SystemAPI.GetComponentLookup<TakenAnimationDataComponent>(true),
                Timestamp = (float)CheckedStateRef.WorldUnmanaged.Time.ElapsedTime
            };

            job.Run(updateQuery);
            // Run has already finished, so every command the job recorded is in the buffer before
            // it is registered with the base system.
            AddCommandBufferForProducer();
        }
    }
}
