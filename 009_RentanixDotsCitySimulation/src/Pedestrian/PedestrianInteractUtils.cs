/*
 * Pauses and resumes one pedestrian entity in the default world, using CustomMovementTag as the
 * marker of being out. RemoveFromSimulation adds the tags and disables CopyTransformToGameObject.
 * RestoreToSimulation first copies the GameObject's Transform back into LocalTransform and
 * re-enables copying, then drops the tags. The two calls pair up, and each refuses to act when the
 * entity is already in the state it would produce.
 */
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Takes a pedestrian out of the simulation (its entity stops moving, keeps its skin and stops
    /// driving its GameObject) and puts it back where its GameObject was left.
    /// </summary>
    public static class PedestrianInteractUtils
    {
        /// <summary>
        /// Returns true only when this call took the entity out; the entity keeps existing with its
        /// other components.
        /// </summary>
        public static bool RemoveFromSimulation(Entity entity)
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

            // A missing entity, or one already out, returns false, so repeated calls don't stack
            // tags.
            if (!entityManager.Exists(entity) || entityManager.HasComponent<CustomMovementTag>(entity))
            {
                return false;
            }

            entityManager.AddComponent<CustomMovementTag>(entity);
            entityManager.AddComponent<DisableUnloadSkinTag>(entity);

            if (entityManager.HasComponent<CopyTransformToGameObject>(entity))
            {
                // Disabled rather than removed, so RestoreToSimulation can turn it back on without
                // a structural change.
                entityManager.SetComponentEnabled<CopyTransformToGameObject>(entity, false);
            }

            return true;
        }

        /// <summary>
        /// Returns false unless the entity still carries CustomMovementTag from
        /// RemoveFromSimulation.
        /// </summary>
        public static bool RestoreToSimulation(Entity entity)
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

            if (!entityManager.Exists(entity) || !entityManager.HasComponent<CustomMovementTag>(entity))
            {
                return false;
            }

            if (entityManager.HasComponent<Transform>(entity))
            {
                var transform = entityManager.GetComponentObject<Transform>(entity);
                // Snaps the entity to wherever the GameObject was left while out, so re-enabled
                // copying doesn't pull it back to its old pose.
                entityManager.SetComponentData(entity, LocalTransform.FromPositionRotation(transform.position, transform.rotation));
                entityManager.SetComponentEnabled<CopyTransformToGameObject>(entity, true);
            }

            entityManager.RemoveComponent<CustomMovementTag>(entity);
            entityManager.RemoveComponent<DisableUnloadSkinTag>(entity);
            return true;
        }
    }
}
