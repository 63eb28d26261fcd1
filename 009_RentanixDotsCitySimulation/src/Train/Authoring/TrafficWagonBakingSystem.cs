/*
 * Turns baked entities tagged TrafficParentWagonBakingTag, prefabs included, into a train parent
 * with a chain of wagons taken from its TrafficWagonElement buffer. Each wagon gets train and
 * custom movement tags, a TrainComponent whose NextEntity points at the entity before it in the
 * chain, and a TrafficWagonComponent that points back at the parent. Pooling, culling, physics
 * velocity, car model and input reader components are stripped from each wagon. The parent then
 * gets one of two init tags, picked by the entity type in the common traffic settings blob. All
 * changes are recorded in a temporary command buffer and applied after the loop ends.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Components;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Train.Authoring
{
    [UpdateInGroup(typeof(BakingSystemGroup), OrderFirst = true)]
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    public partial class TrafficWagonBakingSystem : SystemBase
    {
        private EntityQuery bakingCarQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // IncludePrefab lets prefab entities match. RequireForUpdate skips OnUpdate until at
            // least one tagged entity exists.
            bakingCarQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<TrafficParentWagonBakingTag>().WithOptions(EntityQueryOptions.IncludePrefab).Build(this);
            RequireForUpdate(bakingCarQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // Structural changes are recorded here instead of made through EntityManager, because
            // adding or removing components while SystemAPI.Query iterates would invalidate the
            // iteration.
            EntityCommandBuffer ecb = new EntityCommandBuffer(Allocator.Temp);
            var em = EntityManager;
            // GetSingleton throws unless exactly one settings entity exists.
            var trafficCommonBlobSettings = SystemAPI.GetSingleton<TrafficCommonSettingsConfigBlobReference>();

            foreach ((var wagonBufferElement, var entity) in SystemAPI.Query<DynamicBuffer<TrafficWagonElement>>().WithAll<TrafficParentWagonBakingTag>().WithOptions(EntityQueryOptions.IncludePrefab).WithEntityAccess())
            {
                ecb.AddComponent<TrafficCustomMovementTag>(entity);
                // The parent starts with its custom movement tag switched on.
                ecb.SetComponentEnabled<TrafficCustomMovementTag>(entity, true);
                ecb.AddComponent(entity, new HybridLinkedEntityTag());
                ecb.AddComponent(entity, new IgnoreCullPhysicsTag());
                ecb.AddComponent<TrainParentTag>(entity);
                ecb.AddComponent(entity, new TrafficCustomLocomotion());
                // This holds the previous link in the chain. For buffer wagons A then B,
                // A.NextEntity is the parent and B.NextEntity is A.
                var nextEntity = entity;

                for (int i = 0; i < wagonBufferElement.Length; i++)
                {
                    var wagon = wagonBufferElement[i];
                    var wagonEntity = wagon.Entity;

                    ecb.AddComponent(wagonEntity, new IgnoreCullPhysicsTag());
                    ecb.AddComponent(wagonEntity, new TrafficCustomLocomotion());
                    ecb.AddComponent(wagonEntity, new TrafficCustomApproachTag());
                    ecb.AddComponent(wagonEntity, new HasDriverTag());
                    ecb.AddComponent(wagonEntity, new TrainTag());
                    ecb.AddComponent(wagonEntity, new TrafficCustomTargetingTag());
                    ecb.AddComponent<TrafficCustomMovementTag>(wagonEntity);
                    ecb.SetComponentEnabled<TrafficCustomMovementTag>(wagonEntity, true);

                    ecb.AddComponent(wagonEntity, new TrainComponent()
                    {
                        IsParent = false,
                        NextEntity = nextEntity,
                    });

                    // These HasComponent checks read the world as it stands, not the changes still
                    // pending in the buffer.
                    if (em.HasComponent<PoolableTag>(wagonEntity))
                    {
                        ecb.RemoveComponent<PoolableTag>(wagonEntity);
                        ecb.RemoveComponent<PooledEventTag>(wagonEntity);
                    }

                    // The culling tags are removed as one group, keyed only on whether
                    // CullStateComponent is present.
                    if (em.HasComponent<CullStateComponent>(wagonEntity))
                    {
                        ecb.RemoveComponent<CulledEventTag>(wagonEntity);
                        ecb.RemoveComponent<InViewOfCameraTag>(wagonEntity);
                        ecb.RemoveComponent<InPermittedRangeTag>(wagonEntity);
                        ecb.RemoveComponent<CullStateComponent>(wagonEntity);
                    }

                    if (em.HasComponent<Unity.Physics.PhysicsVelocity>(wagonEntity))
                    {
                        ecb.RemoveComponent<Unity.Physics.PhysicsVelocity>(wagonEntity);
                    }

                    if (em.HasComponent<CarModelComponent>(wagonEntity))
                    {
                        ecb.RemoveComponent<CarModelComponent>(wagonEntity);
                    }

                    if (em.HasComponent<VehicleInputReader>(wagonEntity))
                    {
                        ecb.RemoveComponent<VehicleInputReader>(wagonEntity);
                    }

                    ecb.AddComponent(wagonEntity, new TrafficWagonComponent()
                    {
                        OwnerEntity = entity,
                    });

                    nextEntity = wagonEntity;
                }

                // HybridEntityMonoPhysics gets the mono init tag. Every other entity type gets
                // TrainWagonInitTag.
                if (trafficCommonBlobSettings.Reference.Value.EntityType != EntityType.HybridEntityMonoPhysics)
                {
                    ecb.AddComponent<TrainWagonInitTag>(entity);
                }
                else
                {
                    ecb.AddComponent<TrainWagonMonoInitTag>(entity);
                }
            }

            // Playback applies every recorded change at once. The Temp buffer is then disposed.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
