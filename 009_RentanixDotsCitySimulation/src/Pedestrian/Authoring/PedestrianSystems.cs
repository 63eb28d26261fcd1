/*
 * Two Unity ECS systems prepare pedestrian entities, prefabs included. During baking, each entity
 * carrying the editor baking tag gets trigger-node, post-reach-event and spawn-event tags, each
 * only when its config flag is on. At runtime, an initialization system passes every entity with a
 * circle collider and state component to PedestrianEntityBakingUtils.Bake, but only when the
 * general settings select runtime baking. Both systems queue structural changes in a temporary
 * command buffer and play it back after the loop, so entities are not restructured while being
 * iterated.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Events;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class PedestrianEntityEditorBakingSystem : SystemBase
    {
        private EntityQuery bakingQuery;
        private EntityQuery triggerNodeConfigQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            bakingQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAll<PedestrianEntityEditorBakingTag>().WithOptions(EntityQueryOptions.IncludePrefab).Build(this);
            // This query is not an update requirement, so a missing trigger-node config simply
            // leaves trigger support off.
            triggerNodeConfigQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAll<TriggerNodeConfigReference>().WithOptions(EntityQueryOptions.IncludePrefab).Build(this);

            // The system runs only while at least one entity, or prefab, carries the baking tag.
            RequireForUpdate(bakingQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            bool hasTriggerNodeSupport = false;

            // HasSingleton is false for zero or several matches, and in either case the flag stays
            // false.
            if (triggerNodeConfigQuery.HasSingleton<TriggerNodeConfigReference>())
            {
                var triggerNodeConfigReference = triggerNodeConfigQuery.GetSingleton<TriggerNodeConfigReference>();
                hasTriggerNodeSupport = triggerNodeConfigReference.Config.Value.IsActivated;
            }

            // These singletons are not part of the update requirement, yet GetSingleton needs
            // exactly one of each whenever a tagged entity exists.
            var destinationSettingsReference = SystemAPI.GetSingleton<DestinationConfigReference>();
            var generalSettingsReference = SystemAPI.GetSingleton<PedestrianGeneralSettingsReference>();

            foreach (var (_, entity) in SystemAPI.Query<PedestrianEntityEditorBakingTag>().WithEntityAccess().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                if (hasTriggerNodeSupport)
                {
                    ecb.AddComponent<TriggerNodeTag>(entity);
                    // The tag is added disabled so it can later be switched on without another
                    // structural change.
                    ecb.SetComponentEnabled<TriggerNodeTag>(entity, false);
                }

                if (destinationSettingsReference.Config.Value.InvokePostReachEvent)
                {
                    ecb.AddComponent<PostReachEventTag>(entity);
                    ecb.SetComponentEnabled<PostReachEventTag>(entity, false);
                }

                if (generalSettingsReference.Config.Value.InvokeSpawnEvent)
                {
                    ecb.AddComponent<SpawnEventTag>(entity);
                    ecb.SetComponentEnabled<SpawnEventTag>(entity, false);
                }
            }

            // Playback applies every queued add and enable in the order they were recorded.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public partial class PedestrianEntityRuntimeConversionSystem : SystemBase
    {
        private EntityQuery npcBakingQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            npcBakingQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAll<StateComponent>().WithOptions(EntityQueryOptions.IncludePrefab).Build(this);

            RequireForUpdate(npcBakingQuery);

            // The system starts disabled, so it does nothing until something else enables it.
            Enabled = false;
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var config = SystemAPI.GetSingleton<PedestrianGeneralSettingsReference>();

            // With any other baking type the system turns itself off and leaves entities
            // untouched.
            if (config.Config.Value.EntityBakingType != EntityBakingType.Runtime)
            {
                Enabled = false;
                return;
            }

            var miscEntitySettingsReference = SystemAPI.GetSingleton<MiscConversionSettingsReference>();
            var generalCoreSettingsReference = SystemAPI.GetSingleton<GeneralCoreSettingsDataReference>();
            var generalSettingsReference = SystemAPI.GetSingleton<CommonGeneralSettingsReference>();
            var settingsReference = SystemAPI.GetSingleton<PedestrianSettingsReference>();

            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);
            var entityMngr = EntityManager;

            foreach (var (_, entity) in SystemAPI.Query<CircleColliderComponent>().WithEntityAccess().WithAll<StateComponent>().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                PedestrianEntityBakingUtils.Bake(ref ecb, ref entityMngr, entity, in miscEntitySettingsReference, in generalCoreSettingsReference, in generalSettingsReference, in config, in settingsReference);
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();

            // After one pass the system disables itself, so the conversion runs once per enabling.
            Enabled = false;
        }
    }
}
