using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// A config that is baked into the sub-scene and made again at run time: at Start when asked
    /// to, and whenever its inspector values change.
    /// </summary>
    public abstract class RuntimeConfigAwaiter<T> : RuntimeConfigAwaiter where T : unmanaged, IComponentData
    {
        protected virtual void Start()
        {
            if (RecreateOnStart)
            {
                OnInspectorValueUpdated();
            }
        }

        /// <summary>
        /// Replaces the config entity with one made from the current values.
        /// </summary>
        public void OnInspectorValueUpdated()
        {
            if (World.DefaultGameObjectInjectionWorld == null)
            {
                return;
            }

            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            entityManager.DestroyEntity(entityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()));
            Dispose();
            Create();
        }
    }
}
