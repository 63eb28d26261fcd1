/*
 * Turns a scene object into a prop entity at bake time. The baker records the object's starting
 * position and facing, its custom-reset flag and the cull component set in PropsBakingData.
 * PropsBakingSystem then reads every entity that has that data, prefabs included. Depending on two
 * settings singletons, it adds damage and reset components, left disabled, and physics-culling
 * tags. In the editor, a button snaps the object onto the first surface found below it.
 */
using System;
using System.Linq;
using Rentanix.Attributes;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Systems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Level.Props.Authoring
{
    public class PropsAuthoring : MonoBehaviourBase
    {
        /// <summary>
        /// Copied into PropsBakingData; when props damage support is on, a true value adds
        /// PropsCustomResetTag to the entity.
        /// </summary>
        [SerializeField] private bool hasCustomPropReset;

        private class PropsAuthoringBaker : Baker<PropsAuthoring>
        {
            public override void Bake(PropsAuthoring authoring)
            {
                // Dynamic transform usage keeps full transform data on the entity so the prop can
                // move at runtime.
                var entity = GetEntity(TransformUsageFlags.Dynamic);
                AddComponent(entity, CullComponentsExtension.GetComponentSet());
                // Position and forward are taken from the authoring transform at bake time and
                // later copied into PropsComponent.
                AddComponent<PropsBakingData>(entity, new PropsBakingData()
                {
                    InitialPosition = authoring.transform.position,
                    InitialForward = authoring.transform.forward,
                    HasCustomPropReset = authoring.hasCustomPropReset
                });
            }
        }

        [Button]
        public void SnapToSurface()
        {
            // The ray starts 3 units above the pivot and travels 5 units down, so it reaches 2
            // units below it: a pivot at y=10 casts from y=13 to y=8.
            var hits = Physics.RaycastAll(transform.position + new Vector3(0, 3f, 0), Vector3.down, 5);

            // RaycastAll does not sort its hits, so the first suitable hit in array order wins,
            // and it may not be the nearest one.
            for (int i = 0; i < hits?.Length; i++)
            {
                var hit = hits[i];

                // Colliders on this object or its children are skipped so the prop never snaps
                // onto itself; if no other hit exists, the position stays unchanged.
                if (hit.collider != null && !gameObject.GetComponentsInChildren<Collider>().Contains(hit.collider))
                {
                    transform.position = hit.point;
                    return;
                }
            }
        }
    }

    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem, WorldSystemFilterFlags.LocalSimulation)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class PropsBakingSystem : SystemBase
    {
        private EntityQuery bakingQuery;

        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // IncludePrefab also processes prefab entities, so instances spawned from them already
            // carry the added components.
            bakingQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<PropsBakingData>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(this);

            RequireForUpdate(bakingQuery);
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            // Changes are recorded rather than made inside the foreach, because adding components
            // while iterating the query would invalidate the iteration; the buffer is played back
            // after the loop.
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);
            var generalSettings = SystemAPI.GetSingleton<GeneralCoreSettingsDataReference>();
            var commonSettings = SystemAPI.GetSingleton<Config.CommonGeneralSettingsReference>();

            foreach (var (levelPropsData, entity) in SystemAPI.Query<PropsBakingData>().WithOptions(EntityQueryOptions.IncludePrefab).WithEntityAccess())
            {
                if (commonSettings.Config.Value.PropsDamageSupport)
                {
                    commandBuffer.AddComponent(entity, new PropsComponent()
                    {
                        InitialPosition = levelPropsData.InitialPosition,
                        InitialForward = levelPropsData.InitialForward
                    });
                    commandBuffer.AddComponent<PropsDamagedTag>(entity);
                    commandBuffer.AddComponent<PropsProcessDamageTag>(entity);
                    commandBuffer.AddComponent<PropsResetTag>(entity);

                    // The tags are added and then disabled, so they exist on the entity and can
                    // later be switched on without a structural change.
                    commandBuffer.SetComponentEnabled<PropsDamagedTag>(entity, false);
                    commandBuffer.SetComponentEnabled<PropsProcessDamageTag>(entity, false);
                    commandBuffer.SetComponentEnabled<PropsResetTag>(entity, false);

                    if (levelPropsData.HasCustomPropReset)
                    {
                        commandBuffer.AddComponent<PropsCustomResetTag>(entity);
                    }
                }

                // Physics-culling tags are added whether or not damage support is enabled.
                if (generalSettings.Config.Value.CullPhysics)
                {
                    commandBuffer.AddComponent<CullPhysicsTag>(entity);
                    commandBuffer.AddComponent<CustomCullPhysicsTag>(entity);
                }
            }

            commandBuffer.Playback(this.EntityManager);
            commandBuffer.Dispose();
        }
    }
}
