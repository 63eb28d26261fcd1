/*
 * Keeps one bounding marker per selected entity in a dictionary. Each LateUpdate it moves every
 * marker to its entity's current LocalTransform. Select creates a marker the first time an entity
 * is selected. Remove drops the entry and destroys the marker's GameObject.
 */
using System.Collections.Generic;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    public class BoundingRendererService : BoundingRendererServiceBase
    {
        [SerializeField] private BoundingRendererBase prefab;

        private Dictionary<Entity, BoundingRendererBase> binding = new();

        private void LateUpdate()
        {
            Tick();
        }

        public void Tick()
        {
            foreach (var item in binding)
            {
                var entity = item.Key;

                // Entities without LocalTransform are skipped, so their markers stay at the last
                // pose they were given.
                if (EntityManager.HasComponent<LocalTransform>(entity))
                {
                    var ltw = EntityManager.GetComponentData<LocalTransform>(entity);
                    item.Value.Tick(ltw.Position, ltw.Rotation);
                }
            }
        }

        /// <summary>
        /// Selecting an entity that already has a marker creates no duplicate; it only restores
        /// that marker's default color.
        /// </summary>
        public override void Select(Entity entity)
        {
            if (!IsCreated(entity))
            {
                var renderer = CreatePrefab();
                renderer.SelectEntity(entity);
                binding.Add(entity, renderer);
            }
            else
            {
                ResetColor(entity);
            }
        }

        public override void Remove(Entity entity)
        {
            if (IsCreated(entity))
            {
                var res = binding[entity];
                // The entry is removed before the object is destroyed, so the next Tick no longer
                // touches this marker.
                binding.Remove(entity);
                DestroyObj(res);
            }
        }

        public override bool IsCreated(Entity entity)
        {
            return binding.ContainsKey(entity);
        }

        /// <summary>
        /// Uses the dictionary indexer, so calling this for an entity that was never selected
        /// throws KeyNotFoundException; the same holds for ResetColor.
        /// </summary>
        public override void SetColor(Entity entity, Color color)
        {
            binding[entity].SetColor(color);
        }

        public override void ResetColor(Entity entity)
        {
            binding[entity].ResetColor();
        }

        protected virtual BoundingRendererBase CreatePrefab()
        {
            // Markers are created as children of this service's transform.
            return Instantiate(prefab, transform);
        }

        protected virtual void DestroyObj(BoundingRendererBase obj)
        {
            Destroy(obj.gameObject);
        }
    }
}
