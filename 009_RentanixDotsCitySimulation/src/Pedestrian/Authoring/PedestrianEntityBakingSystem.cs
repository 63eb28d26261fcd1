/*
 * Runs during baking: for each entity being baked, prefabs included, that has a circle collider,
 * it calls the pedestrian baking utility, but only when the pedestrian settings select the
 * internal baker. Five settings singletons are read once per update and passed to every call, and
 * changes are queued in a temporary command buffer that is played back after the loop.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Pedestrian.Components.Data;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    public partial class PedestrianEntityBakingSystem : SystemBase
    {
        private EntityQuery npcBakingQuery;

        protected override void OnCreate()
        {
            base.OnCreate();

            // Prefabs are included so prefab entities match too; this query only gates whether the
            // system updates.
            npcBakingQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<BakingTag>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(this);

            RequireForUpdate(npcBakingQuery);
        }

        protected override void OnUpdate()
        {
            var entityBakingSettings = SystemAPI.GetSingleton<PedestrianGeneralSettingsReference>();

            // Any other baking type returns before anything is queued, leaving the entities
            // untouched.
            if (entityBakingSettings.Config.Value.EntityBakingType != EntityBakingType.UseInternalBaker)
                return;

            var coreConversionSettings = SystemAPI.GetSingleton<MiscConversionSettingsReference>();

            var commonSettings = SystemAPI.GetSingleton<GeneralCoreSettingsDataReference>();
            var commonSettingsRef = SystemAPI.GetSingleton<CommonGeneralSettingsReference>();
            var pedestrianSettings = SystemAPI.GetSingleton<PedestrianSettingsReference>();

            // Changes are queued rather than applied inside the foreach, because structural
            // changes during iteration would invalidate the query.
            var ecb = new EntityCommandBuffer(Allocator.Temp);
            var entityManager = EntityManager;

            foreach (var (item1, entity) in SystemAPI.Query<CircleColliderComponent>().WithEntityAccess().WithAll<BakingTag>().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                PedestrianEntityBakingUtils.Bake(ref ecb, ref entityManager, entity, coreConversionSettings, commonSettings, commonSettingsRef, entityBakingSettings, pedestrianSettings);
            }

            // Playback must follow the loop; the buffer is then disposed.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
