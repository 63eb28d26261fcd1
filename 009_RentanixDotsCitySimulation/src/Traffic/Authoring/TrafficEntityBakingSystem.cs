/*
 * Finishes baking every entity tagged TrafficEntityBakingTag, prefabs included. OnCreate lets the
 * system run only when such entities and the traffic general settings singleton exist. OnUpdate
 * stops unless the configured baking type is SubSceneBaking. It then reads the settings singletons
 * and passes each tagged entity to TrafficEntityBakingUtils.Bake, which records its changes in one
 * command buffer that is played back after the loop.
 */
using Unity.Collections;
using Unity.Entities;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Config;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class TrafficEntityBakingSystem : SystemBase
    {
        private EntityQuery bakingCarQuery;

        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            bakingCarQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<TrafficEntityBakingTag>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(this);

            RequireForUpdate(bakingCarQuery);
            // The other singletons read in OnUpdate are not required here, so each must exist
            // exactly once when the update runs.
            RequireForUpdate<TrafficGeneralSettingsReference>();
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var settings = SystemAPI.GetSingleton<TrafficGeneralSettingsReference>();

            if (settings.Config.Value.EntityBakingType != Core.EntityBakingType.SubSceneBaking)
                return;

            // Changes are buffered because structural changes can't be made while the
            // SystemAPI.Query loop runs; they are applied together at Playback.
            var ecb = new EntityCommandBuffer(Allocator.Temp);
            var commonSettings = SystemAPI.GetSingleton<TrafficCommonSettingsConfigBlobReference>();
            var config = SystemAPI.GetSingleton<TrafficSettingsConfigBlobReference>();
            var railConfig = SystemAPI.GetSingleton<TrafficRailConfigReference>();
            var collisionConfig = SystemAPI.GetSingleton<TrafficCollisionConfigReference>();

            var pedestrianGeneralSettings = SystemAPI.GetSingleton<PedestrianGeneralSettingsReference>();
            var pedestrianSettings = SystemAPI.GetSingleton<PedestrianSettingsReference>();
            var generalCoreSettings = SystemAPI.GetSingleton<GeneralCoreSettingsDataReference>();
            var generalSettings = SystemAPI.GetSingleton<CommonGeneralSettingsReference>();

            var em = EntityManager;

            foreach (var (_, entity) in SystemAPI.Query<TrafficEntityBakingTag>().WithOptions(EntityQueryOptions.IncludePrefab).WithEntityAccess())
            {
                TrafficEntityBakingUtils.Bake(ref ecb, ref em, entity, commonSettings, config, settings, railConfig, collisionConfig, pedestrianGeneralSettings, pedestrianSettings, generalCoreSettings, generalSettings);
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
