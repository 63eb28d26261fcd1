/*
 * Scans every entity of the chosen kind that has a LocalTransform, comparing squared distance on
 * the x and z axes only, so height never matters. Traffic is found by TrafficTag and pedestrians
 * by PedestrianMovementSettings. The result is Entity.Null when nothing qualifies.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.Extensions;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Common
{
    /// <summary>
    /// Picks the agent of a kind nearest a world point (in plan view) within a radius, among those
    /// out of the pool.
    /// </summary>
    public class EntitySelectionService : SingletonMonoBehaviour<EntitySelectionService>
    {
        public enum EntityType
        {
            Traffic,
            Pedestrian,
        }

        private EntityManager EntityManager => World.DefaultGameObjectInjectionWorld.EntityManager;

        public Entity SelectEntity(Vector3 position, EntityType entityType, float radius)
        {
            var kind = entityType == EntityType.Traffic ? ComponentType.ReadOnly<TrafficTag>() : ComponentType.ReadOnly<PedestrianMovementSettings>();
            var entities = EntityManager.CreateEntityQuery(kind, ComponentType.ReadOnly<LocalTransform>()).ToEntityArray(Allocator.Temp);
            var selected = Entity.Null;
            // Starts at the squared radius, so only entities within reach can replace it. For
            // example, radius 5 gives 25, and an entity 3 m off on x and 4 m off on z gives
            // exactly 25 and is kept, because the test is <=.
            var nearest = radius * radius;

            foreach (var entity in entities)
            {
                var distance = math.distancesq(((float3)position).xz, EntityManager.GetComponentData<LocalTransform>(entity).Position.xz);

                // An entity without PooledEventTag counts as active; one with it is picked only
                // while the tag is disabled. On equal distances the later entity wins.
                if (distance <= nearest && !(EntityManager.HasComponent<PooledEventTag>(entity) && EntityManager.IsComponentEnabled<PooledEventTag>(entity)))
                {
                    nearest = distance;
                    selected = entity;
                }
            }

            return selected;
        }
    }
}
