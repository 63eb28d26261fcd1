/*
 * Base for a visual marker that follows a selected entity. SelectEntity stores the entity, runs
 * the InitInternal hook and shows the marker. Tick passes a pose on to the subclass's
 * UpdatePosInternal. UnselectEntity only hides the marker.
 */
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    public abstract class BoundingRendererBase : MonoBehaviour
    {
        protected Entity Entity { get; private set; }
        /// <summary>
        /// Read from the default injection world on each access, so that world must exist when this
        /// property is used.
        /// </summary>
        protected EntityManager EntityManager => World.DefaultGameObjectInjectionWorld.EntityManager;

        public virtual void Tick(Vector3 pos, Quaternion rot)
        {
            UpdatePosInternal(pos, rot);
        }

        public virtual void SelectEntity(Entity entity)
        {
            Entity = entity;
            InitInternal(entity);
            SwitchActiveState(true);
        }

        public void UnselectEntity(Entity selectedEntity)
        {
            SwitchActiveState(false);
        }

        public abstract void SwitchActiveState(bool isActive);

        public abstract void SetColor(Color color);

        public abstract void ResetColor();

        protected virtual void InitInternal(Entity entity) { }

        protected virtual void DestroyBounds()
        {
            SwitchActiveState(false);
        }

        protected abstract void UpdatePosInternal(Vector3 pos, Quaternion rot);
    }
}
