/*
 * Adds a copy-transform-to-GameObject marker and a Transform to the runtime entity's component
 * set, then attaches a Transform object to that entity in Start.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Common.Authoring
{
    /// <summary>
    /// Needs for adding tracking object by entity.
    /// </summary>
    [RequireComponent(typeof(RuntimeEntityAuthoring))]
    public class EntityHybridTrackerRuntimeAuthoring : MonoBehaviour, IRuntimeEntityComponentSetProvider
    {
        [SerializeField] private Transform objectToTrack;

        public ComponentType[] GetComponentSet()
        {
            return new ComponentType[]
            {
                typeof(CopyTransformToGameObject),
                typeof(Transform)
            };
        }

        private void Start()
        {
            var runtime = GetComponent<RuntimeEntityAuthoring>();
            var entity = runtime.Entity;

            // With no target assigned, the entity tracks this GameObject's own transform.
            if (objectToTrack == null)
            {
                runtime.EntityManager.AddComponentObject(entity, transform);
            }
            else
            {
                runtime.EntityManager.AddComponentObject(entity, objectToTrack);
            }
        }
    }

}
