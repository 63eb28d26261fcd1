/*
 * Builds a runnable pedestrian out of a bare prefab entity by queuing commands on the caller's
 * command buffer. First it adds one batch of runtime components, then switches most enableable
 * tags off. After that come the cull, skin and rig components chosen by the settings' rig and skin
 * type, then the optional trigger, bench and spawn-event tags. Nothing changes until the caller
 * plays the buffer back. The only direct read of the world is the cull config singleton.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using Unity.Rendering;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    /// <summary>
    /// Gives a pedestrian prefab (a circle collider with its authoring's data) its runtime components: state,
    /// destination, navigation, health and the enableable tags the pedestrian systems switch, all off; the
    /// behaviours the general settings support; the skin of the settings' skin and rig type.
    /// </summary>
    public static class PedestrianEntityBakingUtils
    {
        /// <summary>
        /// The whole set is added with one command, so all runtime components arrive in one
        /// structural change. Enableable ones arrive enabled, which is why Bake switches most of
        /// them off right after; AliveTag and HasTargetTag stay as added.
        /// </summary>
        private static readonly ComponentTypeSet RuntimeComponents = new ComponentTypeSet(
            typeof(LocalTransform), typeof(LocalToWorld), typeof(PedestrianMovementSettings), typeof(PedestrianCommonSettings),
            typeof(DestinationComponent), typeof(DestinationDistanceComponent), typeof(StateComponent), typeof(NextStateComponent),
            typeof(NavAgentComponent), typeof(NavAgentSteeringComponent), typeof(AliveTag), typeof(PooledEventTag), typeof(HasTargetTag),
            typeof(IdleTag), typeof(ReachTargetTag), typeof(ProcessEnterDefaultNodeTag), typeof(CrosswalkIdleTag),
            typeof(CollisionComponent), typeof(AntistuckActivateTag), typeof(AntistuckDeactivateTag), typeof(AntistuckDestinationComponent),
            typeof(NpcTag), typeof(HealthComponent), typeof(ProcessHitReactionTag), typeof(CopyTransformToGameObject),
            typeof(AnimationStateComponent), typeof(UpdateCustomAnimationTag), typeof(ExitCustomAnimationTag));

        public static void Bake(ref EntityCommandBuffer commandBuffer, ref EntityManager entityManager, Entity entity, in MiscConversionSettingsReference miscConversionSettingsReference,
            in GeneralCoreSettingsDataReference generalCoreSettingsDataReference, in CommonGeneralSettingsReference commonGeneralSettingsReference,
            in PedestrianGeneralSettingsReference pedestrianGeneralSettingsReference, in PedestrianSettingsReference pedestrianSettingsReference)
        {
            ref var general = ref pedestrianGeneralSettingsReference.Config.Value;
            ref var settings = ref pedestrianSettingsReference.Config.Value;

            // This must come first. For a type already in this set, each Disable below adds
            // nothing new and only queues the switch-off. HasCollisionTag, UpdateNavTargetTag and
            // EnabledNavigationTag are really added by their Disable call.
            commandBuffer.AddComponent(entity, RuntimeComponents);
            Disable<PooledEventTag>(ref commandBuffer, entity);
            Disable<IdleTag>(ref commandBuffer, entity);
            Disable<ReachTargetTag>(ref commandBuffer, entity);
            Disable<ProcessEnterDefaultNodeTag>(ref commandBuffer, entity);
            Disable<CrosswalkIdleTag>(ref commandBuffer, entity);
            Disable<AntistuckActivateTag>(ref commandBuffer, entity);
            Disable<AntistuckDeactivateTag>(ref commandBuffer, entity);
            Disable<ProcessHitReactionTag>(ref commandBuffer, entity);
            Disable<CopyTransformToGameObject>(ref commandBuffer, entity);
            Disable<UpdateCustomAnimationTag>(ref commandBuffer, entity);
            Disable<ExitCustomAnimationTag>(ref commandBuffer, entity);
            Disable<HasCollisionTag>(ref commandBuffer, entity);
            Disable<UpdateNavTargetTag>(ref commandBuffer, entity);
            Disable<EnabledNavigationTag>(ref commandBuffer, entity);

            // NoSkin pedestrians get no HasSkinTag at all; every other skin type carries it
            // switched off.
            if (settings.SkinType != NpcSkinType.NoSkin)
            {
                Disable<HasSkinTag>(ref commandBuffer, entity);
            }

            // Worked cases: HybridAndGPU with a skin sets both flags, PureGPU with a skin sets
            // only gpuSkin, and any rig with NoSkin sets neither. HybridShapeGPU and HybridLegacy
            // never set them.
            var hybridGPUSkin = settings.RigType == NpcRigType.HybridAndGPU && settings.SkinType != NpcSkinType.NoSkin;
            var gpuSkin = (settings.RigType == NpcRigType.PureGPU && settings.SkinType != NpcSkinType.NoSkin) || hybridGPUSkin;

            // Cull components go to HybridShapeGPU whatever the skin type, and to HybridLegacy,
            // PureGPU and HybridAndGPU only with a skin.
            if (settings.RigType == NpcRigType.HybridShapeGPU || (settings.RigType == NpcRigType.HybridLegacy && settings.SkinType != NpcSkinType.NoSkin) || gpuSkin)
            {
                // Shapes and skins load in view of the camera. With culling on, as CullStateBakingSystem leaves a baked entity, every
                // cull tag stays on until the culling gives the pedestrian its first state; without culling it is in view.
                commandBuffer.AddComponent(entity, CullComponentsExtension.GetComponentSet());

                // The cull config is read straight from the world, not through the command buffer.
                // A missing singleton is treated like HasCull being false.
                if (!entityManager.CreateEntityQuery(typeof(CullSystemConfigReference)).TryGetSingleton<CullSystemConfigReference>(out var cullConfig) || !cullConfig.Config.Value.HasCull)
                {
                    commandBuffer.SetComponent(entity, new CullStateComponent { State = CullState.InViewOfCamera });
                    commandBuffer.SetComponentEnabled<CulledEventTag>(entity, false);
                    commandBuffer.SetComponentEnabled<InPermittedRangeTag>(entity, false);
                }

                // Entities with another WorldEntitySharedType value never share a chunk with
                // these.
                commandBuffer.AddSharedComponent(entity, new WorldEntitySharedType(EntityWorldType.PureEntity));
            }

            // These branches exclude each other. HybridAndGPU with a skin takes the gpuSkin branch
            // and gets its hybrid parts in the block after it.
            if (settings.RigType == NpcRigType.HybridShapeGPU)
            {
                Disable<HybridShapeTag>(ref commandBuffer, entity);
            }
            else if (settings.RigType == NpcRigType.HybridLegacy && settings.SkinType != NpcSkinType.NoSkin)
            {
                // Here the tag is added enabled, whereas the HybridAndGPU path adds the same tag
                // switched off.
                commandBuffer.AddComponent<HybridLegacySkinTag>(entity);
                Disable<MovementStateChangedEventTag>(ref commandBuffer, entity);
            }
            else if (gpuSkin)
            {
                // The GPU skin is on; its mesh is drawn once the skin is loaded in view (LoadGPUSkinSystem).
                commandBuffer.AddComponent(entity, new ComponentTypeSet(typeof(GPUSkinTag), typeof(SkinAnimatorData), typeof(RenderBounds)));
                // With MaterialMeshInfo off, Entities Graphics does not render the entity.
                Disable<MaterialMeshInfo>(ref commandBuffer, entity);
                Disable<MovementStateChangedEventTag>(ref commandBuffer, entity);
            }

            if (hybridGPUSkin)
            {
                // In view it swaps to a hybrid skin (LoadHybridGPUSkinSystem), out of view back to its GPU skin.
                commandBuffer.AddComponent(entity, new ComponentTypeSet(typeof(HybridGPUSkinTag), typeof(HybridGPUSkinData), typeof(SkinUpdateComponent)));
                Disable<HybridLegacySkinTag>(ref commandBuffer, entity);
            }

            if (general.TriggerSupport)
            {
                commandBuffer.AddComponent<TriggerConsumerTag>(entity);
            }

            if (general.BenchSystemSupport)
            {
                Disable<SeatAchievedTargetTag>(ref commandBuffer, entity);
                Disable<BenchWaitForExitTag>(ref commandBuffer, entity);
            }

            // SpawnEventTag is added only to prefabs built at run time. The spawner enables it on
            // each instance whose prefab has it, so prefabs baked with UseInternalBaker never get
            // the tag here.
            if (general.InvokeSpawnEvent && general.EntityBakingType == EntityBakingType.Runtime)
            {
                Disable<SpawnEventTag>(ref commandBuffer, entity);
            }
        }

        /// <summary>Adds the enableable component, switched off.</summary>
        private static void Disable<T>(ref EntityCommandBuffer commandBuffer, Entity entity) where T : struct, IEnableableComponent
        {
            // Both commands go to the same buffer in order, so at playback the component exists
            // before it is switched off.
            commandBuffer.AddComponent<T>(entity);
            commandBuffer.SetComponentEnabled<T>(entity, false);
        }
    }
}
