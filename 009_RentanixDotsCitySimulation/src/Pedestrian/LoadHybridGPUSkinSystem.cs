/*
 * Hands visible pedestrians from GPU-skinned rendering to a spawned GameObject skin driven by an
 * Animator, in two phases per entity. In the first, it spawns the skin, starts the entity's
 * current GPU animation on the Animator (or else raises a movement-state event), disables GPU
 * rendering through the command buffer and stores InitTime. In a later update, once more than 0.1
 * s has passed, it culls the Animator, enables HybridLegacySkinTag and clears InitTime. Transform
 * and Animator are attached as component objects after the query loop. The system stays disabled
 * until Initialize supplies the skin factory.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial class LoadHybridGPUSkinSystem : BeginSimulationSystemBase
    {
        /// <summary>
        /// Minimum seconds between skin loads for one pedestrian, checked against
        /// LoadSkinTimestamp: with a timestamp of 10.0, an update at 10.3 skips the entity and one
        /// at 10.5 goes ahead.
        /// </summary>
        private const float LoadSkinFrequency = .4f;

        /// <summary>
        /// Skins spawned during the current update. Adding component objects is a structural
        /// change, so it waits until the query loop has finished. The list is cleared at the start
        /// of every update.
        /// </summary>
        private List<PedestrianEntityRef> entities = new List<PedestrianEntityRef>(100);
        private Factory.Pedestrian.PedestrianSkinFactory pedestrianSkinFactory;

        protected override void OnCreate()
        {
            base.OnCreate();

            RequireForUpdate<CrowdSkinProviderSystem.Singleton>();
            RequireForUpdate<AnimatorDataProviderSystem.Singleton>();

            // Kept off until Initialize provides the factory that SpawnSkin needs.
            Enabled = false;
        }

        protected override void OnUpdate()
        {
            var commandBuffer = GetCommandBuffer();

            var time = (float)SystemAPI.Time.ElapsedTime;

            this.entities.Clear();

            var crowdSkinProvider = SystemAPI.GetSingleton<CrowdSkinProviderSystem.Singleton>();
            var animatorDataProviderSystem = SystemAPI.GetSingleton<AnimatorDataProviderSystem.Singleton>();

            foreach (var (destinationComponent, pedestrianCommonSettings, hybridGPUSkinData, animationStateComponent, skinAnimatorData, transform, entity) in
                    SystemAPI.Query<RefRW<DestinationComponent>, RefRW<PedestrianCommonSettings>, RefRW<HybridGPUSkinData>, RefRW<AnimationStateComponent>, SkinAnimatorData, LocalTransform>()
                    .WithDisabled<HybridLegacySkinTag>()
                    .WithAll<HybridGPUSkinTag, InViewOfCameraTag>()
                    .WithNone<CulledEventTag, PreventHybridSkinTagTag>()
                    .WithEntityAccess())
            {
                ref var pedestrianCommonSettingsRef = ref pedestrianCommonSettings.ValueRW;
                ref var hybridGPUSkinDataRef = ref hybridGPUSkinData.ValueRW;
                ref var animationStateComponentRef = ref animationStateComponent.ValueRW;

                if (time - pedestrianCommonSettingsRef.LoadSkinTimestamp < LoadSkinFrequency)
                    continue;

                // An InitTime of zero means no skin has been spawned yet. Any other value means
                // the entity is waiting for the second phase.
                if (hybridGPUSkinDataRef.InitTime == 0)
                {
                    var pedestrianEntityRef = this.pedestrianSkinFactory.SpawnSkin(pedestrianCommonSettingsRef.SkinIndex).GetComponent<PedestrianEntityRef>();

                    if (pedestrianEntityRef != null)
                    {
                        var initializedByAnimation = false;

                        var hash = skinAnimatorData.CurrentAnimationHash;

                        // A zero hash or an unmapped state skips animation setup and falls through
                        // to the event tag below.
                        if (hash != 0)
                        {
                            var state = animatorDataProviderSystem.GetAnimationState(hash);

                            if (state != AnimationState.None)
                            {
                                var info = crowdSkinProvider.GetClipData(skinAnimatorData.SkinIndex, hash, 0);
                                var clipLength = info.ClipLength;
                                // Unique animations keep their own start time. Shared ones use the
                                // current time, so copies of the same clip stay in sync.
                                var startTime = skinAnimatorData.UniqueAnimation ? skinAnimatorData.StartAnimationTime : time;
                                _ = (startTime % clipLength) / clipLength;

                                // Set to AlwaysAnimate while the skin is being set up. The second
                                // phase switches it to CullCompletely.
                                pedestrianEntityRef.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                                animatorDataProviderSystem.PlayAnimationByGPUHash(pedestrianEntityRef.Animator, hash, startTime, clipLength);

                                animationStateComponentRef.StartTime = startTime;
                                animationStateComponentRef.AnimationState = state;

                                initializedByAnimation = true;
                            }
                        }
                        
                        // Without a usable current animation, the movement-state event is enabled
                        // so its handlers can choose one.
                        if (!initializedByAnimation)
                            commandBuffer.SetComponentEnabled<MovementStateChangedEventTag>(entity, true);

                        pedestrianEntityRef.Transform.SetPositionAndRotation(transform.Position, transform.Rotation);
                        pedestrianEntityRef.Initialize(entity, this.EntityManager);
                    }

                    this.entities.Add(pedestrianEntityRef);

                    // Moves rendering to the GameObject: its transform follows the entity, the
                    // entity is marked Hybrid, and GPU skinning and mesh rendering are switched
                    // off. These changes take effect when the command buffer plays back.
                    commandBuffer.SetComponentEnabled<CopyTransformToGameObject>(entity, true);
                    commandBuffer.SetSharedComponent(entity, new WorldEntitySharedType(EntityWorldType.Hybrid));
                    commandBuffer.SetComponentEnabled<GPUSkinTag>(entity, false);
                    commandBuffer.SetComponentEnabled<MaterialMeshInfo>(entity, false);

                    hybridGPUSkinDataRef.InitTime = time;
                }
                else
                {
                    // Waits more than 0.1 s after spawning before finishing. For example, with
                    // InitTime 5.0 the next branch runs on the first update after 5.1.
                    if (time - hybridGPUSkinDataRef.InitTime > .1f)
                    {
                        // Restarts the 0.4 s throttle. Once HybridLegacySkinTag is enabled, the
                        // query's WithDisabled filter also drops this entity.
                        pedestrianCommonSettingsRef.LoadSkinTimestamp = time;
                        // Reads the Transform that was attached as a component object after the
                        // loop of an earlier update.
                        this.EntityManager.GetComponentObject<Transform>(entity).GetComponent<Animator>().cullingMode = AnimatorCullingMode.CullCompletely;
                        commandBuffer.SetComponentEnabled<HybridLegacySkinTag>(entity, true);

                        hybridGPUSkinDataRef.InitTime = 0;
                    }
                }
            }

            for (int i = 0; i < entities.Count; i++)
            {
                var pedestrianEntityRef = this.entities[i];

                // Unity's object bool check skips entries whose spawn gave no PedestrianEntityRef.
                if (pedestrianEntityRef)
                {
                    EntityManager.AddComponentObject(pedestrianEntityRef.RelatedEntity, pedestrianEntityRef.Transform);
                    EntityManager.AddComponentObject(pedestrianEntityRef.RelatedEntity, pedestrianEntityRef.Animator);
                }
            }

            AddCommandBufferForProducer();
        }

        /// <summary>
        /// Supplies the skin factory and enables the system.
        /// </summary>
        public void Initialize(Factory.Pedestrian.PedestrianSkinFactory pedestrianSkinFactory)
        {
            this.pedestrianSkinFactory = pedestrianSkinFactory;
            Enabled = true;
        }
    }
}
