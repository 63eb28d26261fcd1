using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// The GameObject shape of an NPC entity.
    /// </summary>
    public class NpcHybridEntityRef : MonoBehaviour, IHybridEntityRef
    {
        public Entity RelatedEntity { get; private set; }

        public void Initialize(Entity entity, EntityManager entityManager)
        {
            RelatedEntity = entity;
        }
    }
}
