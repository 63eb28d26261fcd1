/*
 * Baking helpers for GameObjects whose runtime work happens on a second entity.
 * CreateAdditionalEntityWithBakerRef creates that entity and stores it on the primary entity of
 * the source GameObject as a BakerEntityRef. GetEntity later follows that link at runtime. Code
 * that holds a primary entity should resolve it through GetEntity before using it.
 * AddPoolComponents separately prepares an entity for pooling.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Core
{
    public static class BakerExtension
    {
        public static Entity CreateAdditionalEntityWithBakerRef(this IBaker baker, UnityEngine.GameObject sourceObject, TransformUsageFlags transformUsageFlags = TransformUsageFlags.ManualOverride, bool addTransform = true)
        {
            // Passing false keeps the new entity after baking, so it can exist at runtime.
            var additionalEntity = baker.CreateAdditionalEntity(transformUsageFlags, false);
            // The primary entity is looked up with the same flags, and the reference on it is what
            // GetEntity follows.
            baker.AddComponent(baker.GetEntity(sourceObject, transformUsageFlags), new BakerEntityRef()
            {
                LinkedEntity = additionalEntity,
            });

            // With ManualOverride, baking adds no transform components, so these supply them,
            // seeded from the source's world pose with scale 1.
            if (addTransform)
            {
                baker.AddComponent(additionalEntity, typeof(LocalToWorld));
                baker.AddComponent(additionalEntity, LocalTransform.FromPositionRotation(sourceObject.transform.position, sourceObject.transform.rotation));
            }

            return additionalEntity;
        }

        /// <summary>
        /// Makes the entity poolable: handed back to its pool (PooledEventTag, off while in use) and
        /// kept with the entities of its world type.
        /// </summary>
        public static void AddPoolComponents(this IBaker baker, Entity entity, EntityWorldType entityWorldType)
        {
            baker.AddComponent<PoolableTag>(entity);
            baker.AddComponent<PooledEventTag>(entity);
            baker.SetComponentEnabled<PooledEventTag>(entity, false);
            baker.AddSharedComponent(entity, new WorldEntitySharedType(entityWorldType));
        }

        /// <summary>
        /// Only one hop is followed. An entity without BakerEntityRef is returned unchanged.
        /// </summary>
        public static Entity GetEntity(this EntityManager entityManager, Entity entity)
        {
            if (entityManager.HasComponent<BakerEntityRef>(entity))
            {
                return entityManager.GetComponentData<BakerEntityRef>(entity).LinkedEntity;
            }

            return entity;
        }
    }
}
