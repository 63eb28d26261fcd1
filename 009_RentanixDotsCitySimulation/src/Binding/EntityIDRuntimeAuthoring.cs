/*
 * Attaches an integer ID to the entity built from this GameObject at runtime. GetComponentSet
 * declares EntityID and EntityIDInitTag for that entity. Initialize then writes the serialized id
 * into EntityID and remembers the entity. OnDestroy adds EntityBindingCleanup carrying the same id
 * to that entity.
 */
using Rentanix.DotsCity.Core;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Binding
{
    /// <summary>
    /// Binds the entity made from this object under its ID in the EntityBindingService, and unbinds
    /// it when the object is destroyed.
    /// </summary>
    [RequireComponent(typeof(RuntimeEntityAuthoring))]
    public class EntityIDRuntimeAuthoring : MonoBehaviour, IRuntimeEntityComponentSetProvider, IRuntimeInitEntity
    {
        [SerializeField] private int id;

        private Entity entity;

        public int ID { get => id; set => id = value; }

        public ComponentType[] GetComponentSet()
        {
            return new ComponentType[]
            {
                typeof(EntityID),
                typeof(EntityIDInitTag),
            };
        }

        void IRuntimeInitEntity.Initialize(EntityManager entityManager, GameObject root, Entity entity)
        {
            this.entity = entity;
            entityManager.SetComponentData(entity, new EntityID { Value = id });
        }

        private void OnDestroy()
        {
            var world = World.DefaultGameObjectInjectionWorld;

            // The cleanup is skipped when the default world is gone or torn down, or when the
            // entity no longer exists. If Initialize never ran, entity is still the default
            // Entity.Null and fails the Exists check.
            if (world != null && world.IsCreated && world.EntityManager.Exists(entity))
            {
                world.EntityManager.AddComponentData(entity, new EntityBindingCleanup { Value = id });
            }
        }
    }
}
