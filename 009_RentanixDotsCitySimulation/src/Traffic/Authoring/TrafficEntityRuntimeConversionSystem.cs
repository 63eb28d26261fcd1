/*
 * Bakes every traffic prefab entity once, at the start of initialization. OnCreate disables the
 * system and requires the traffic prefab query and the general settings singleton, so it runs only
 * after something else enables it. OnUpdate checks the baking type and gathers the settings
 * singletons. It then records bake commands for each prefab into one command buffer, plays them
 * back and disables itself again.
 */
namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    using Rentanix.DotsCity.Core;
    using Rentanix.DotsCity.Simulation.Config;
    using Rentanix.DotsCity.Simulation.Pedestrian;
    using Unity.Collections;
    using Unity.Entities;
    using UnityEngine.Scripting;

    /// <summary>
    /// The system is responsible for baking traffic entity in the runtime.
    /// Only required for the Runtime baking mode only.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public partial class TrafficEntityRuntimeConversionSystem : SystemBase
    {
        private EntityQuery runtimePrefabCarQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // Prefab is listed explicitly so that prefab entities match, and disabled ones are
            // included too.
            runtimePrefabCarQuery = new EntityQueryBuilder(Allocator.Temp)
                   .WithAll<TrafficTag, Prefab>()
                   .WithOptions(EntityQueryOptions.IncludeDisabledEntities)
                   .Build(this);

            // The update is skipped while no traffic prefab exists.
            RequireForUpdate(runtimePrefabCarQuery);

            RequireForUpdate<TrafficGeneralSettingsReference>();

            Enabled = false;
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var generalSettingsReference = SystemAPI.GetSingleton<TrafficGeneralSettingsReference>();

            // For any baking type other than Runtime, the system turns itself off without touching
            // prefabs.
            if (generalSettingsReference.Config.Value.EntityBakingType != EntityBakingType.Runtime)
            {
                Enabled = false;
                return;
            }

            var ecb = new EntityCommandBuffer(Allocator.Temp);

            // GetSingleton throws unless exactly one entity has each of these components, yet only
            // the general settings reference is required for the update.
            var trafficCommonSettingsConfigBlobReference = SystemAPI.GetSingleton<TrafficCommonSettingsConfigBlobReference>();
            var trafficSettingsConfigBlobReference = SystemAPI.GetSingleton<TrafficSettingsConfigBlobReference>();

            var railConfigReference = SystemAPI.GetSingleton<TrafficRailConfigReference>();
            var collisionConfigReference = SystemAPI.GetSingleton<TrafficCollisionConfigReference>();

            var pedestrianGeneralSettingsReference = SystemAPI.GetSingleton<PedestrianGeneralSettingsReference>();
            var pedestrianSettingsReference = SystemAPI.GetSingleton<PedestrianSettingsReference>();

            var generalCoreSettingsDataReference = SystemAPI.GetSingleton<GeneralCoreSettingsDataReference>();
            var commonGeneralSettingsReference = SystemAPI.GetSingleton<CommonGeneralSettingsReference>();

            // A local copy is needed because Bake takes the EntityManager by ref, and a property
            // cannot be passed by ref.
            var entityManager = EntityManager;

            // This matches the same filter as runtimePrefabCarQuery: traffic prefabs, disabled
            // ones included.
            foreach (var (_, entity) in SystemAPI.Query<TrafficTag>().WithAll<Prefab>().WithOptions(EntityQueryOptions.IncludeDisabledEntities).WithEntityAccess())
            {
                TrafficEntityBakingUtils.Bake(
                    ref ecb,
                    ref entityManager,
                    entity,
                    trafficCommonSettingsConfigBlobReference,
                    trafficSettingsConfigBlobReference,
                    generalSettingsReference,
                    railConfigReference,
                    collisionConfigReference,
                    pedestrianGeneralSettingsReference,
                    pedestrianSettingsReference,
                    generalCoreSettingsDataReference,
                    commonGeneralSettingsReference);
            }

            // Commands recorded during the loop take effect only here; the Temp buffer is disposed
            // right after.
            ecb.Playback(EntityManager);
            ecb.Dispose();

            // Disabling the system after one pass makes the bake a one-shot step.
            Enabled = false;
        }
    }
}
