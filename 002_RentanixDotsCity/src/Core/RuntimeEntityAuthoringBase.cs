using System.Collections.Generic;
using System.Linq;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.General;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Gives a scene object an entity of its own, with the components that the object's
    /// IRuntimeEntityComponentSetProviders and hybrid components ask for, set up by its
    /// IRuntimeInitEntitys.
    /// </summary>
    public abstract class RuntimeEntityAuthoringBase : MonoBehaviour
    {
        [SerializeField] private List<HybridComponentBase> hybridComponents = new List<HybridComponentBase>();

        public List<HybridComponentBase> HybridComponents => hybridComponents;

        public Entity Entity { get; private set; }

        public EntityManager EntityManager => World.DefaultGameObjectInjectionWorld.EntityManager;

        protected void InitEntity(bool recreate)
        {
            var entityManager = EntityManager;

            if (entityManager.Exists(Entity))
            {
                if (!recreate)
                {
                    return;
                }

                entityManager.DestroyEntity(Entity);
            }

            var types = GetComponents<IRuntimeEntityComponentSetProvider>().Concat(hybridComponents.OfType<IRuntimeEntityComponentSetProvider>())
                .SelectMany(provider => provider.GetComponentSet())
                .ToArray();

            Entity = entityManager.CreateEntity(types);

            foreach (var initEntity in GetComponents<IRuntimeInitEntity>().Concat(hybridComponents.OfType<IRuntimeInitEntity>()))
            {
                initEntity.Initialize(entityManager, gameObject, Entity);
            }
        }

        /// <summary>
        /// The player's entity carries this object's place each frame, for the systems that follow
        /// the player (PlayerTrackerSystem, CrowdSoundSystem).
        /// </summary>
        private void Update()
        {
            if (EntityManager.Exists(Entity) && EntityManager.HasComponent<PlayerTag>(Entity))
            {
                EntityManager.SetComponentData(Entity, LocalTransform.FromPositionRotation(transform.position, transform.rotation));
            }
        }
    }
}
