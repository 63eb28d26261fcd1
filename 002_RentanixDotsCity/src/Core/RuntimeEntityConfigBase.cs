using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// A scene object that puts a config entity into the default world.
    /// </summary>
    public abstract class RuntimeEntityConfigBase : MonoBehaviour
    {
        public void Create()
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var entity = entityManager.CreateEntity();
            ConvertInternal(entity, entityManager);
        }

        protected abstract void ConvertInternal(Entity entity, EntityManager dstManager);

        public virtual void Dispose()
        {
        }
    }
}
