/*
 * Links a car GameObject to its entity and notifies subscribers when that link is set.
 */
using Rentanix.DotsCity.Hybrid.Core;
using System;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    public class CarReferences : MonoBehaviour, IVehicleEntityRef
    {
        public Entity RelatedEntity { get; private set; }
        /// <summary>
        /// The empty default handler lets Initialize raise the event with no subscribers without a
        /// null check.
        /// </summary>
        public event Action<Entity> OnEntityInitialized = (a) => { };
        public bool HasEntity => RelatedEntity != Entity.Null;

        public void Initialize(Entity entity)
        {
            RelatedEntity = entity;
            OnEntityInitialized(entity);
        }

        public void DestroyEntity()
        {

        }
    }
}
