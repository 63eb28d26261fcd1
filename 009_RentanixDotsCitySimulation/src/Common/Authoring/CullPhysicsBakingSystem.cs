/*
 * During post-baking, moves physics entities tagged with CullPhysicsTag, prefabs included, into
 * physics world index 10, but only when level streaming, road streaming or physics culling is
 * enabled. Static entities are moved only when static physics culling is also enabled. Changes are
 * queued in a command buffer and applied after the loop.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Unity.Entities;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Common.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.PostBakingSystem)]
    [UpdateInGroup(typeof(PostBakingSystemGroup))]
    public partial class CullPhysicsBakingSystem : SystemBase
    {
        private EntityQuery bakingQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            bakingQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithAll<CullPhysicsTag, PhysicsWorldIndex>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(this);
            // Because of this requirement, the system does not update when no tagged physics
            // entity exists.
            RequireForUpdate(bakingQuery);

            // The streaming and settings singletons must exist before the system updates.
            RequireForUpdate<StreamingLevelConfig>();
            RequireForUpdate<RoadStreamingConfigReference>();
            RequireForUpdate<CommonGeneralSettingsReference>();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var streamingSettings = SystemAPI.GetSingleton<StreamingLevelConfig>();
            var roadStreamingConfigReference = SystemAPI.GetSingleton<RoadStreamingConfigReference>();
            var generalCoreSettingsReference = SystemAPI.GetSingleton<GeneralCoreSettingsDataReference>();
            var cullStaticPhysics = generalCoreSettingsReference.Config.Value.CullStaticPhysics;

            // If all three flags are false, nothing is changed and every entity keeps its current
            // physics world index.
            if (!(streamingSettings.StreamingIsEnabled || roadStreamingConfigReference.Config.Value.StreamingIsEnabled || generalCoreSettingsReference.Config.Value.CullPhysics))
            {
                return;
            }

            // Setting a shared component is a structural change, so it is recorded here and played
            // back after iteration instead of inside the foreach.
            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            foreach (var (cullTag, entity) in SystemAPI.Query<CullPhysicsTag>().WithAll<PhysicsWorldIndex>().WithOptions(EntityQueryOptions.IncludePrefab).WithEntityAccess())
            {
                var isStatic = EntityManager.HasComponent<Static>(entity);

                // This is the same as !isStatic || cullStaticPhysics: a non-static entity is
                // always moved, and a Static one only when CullStaticPhysics is true.
                if (!isStatic || (isStatic && cullStaticPhysics))
                {
                    ecb.SetSharedComponent<PhysicsWorldIndex>(entity, new PhysicsWorldIndex() { Value = 10 });
                }
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }        
    }
}
