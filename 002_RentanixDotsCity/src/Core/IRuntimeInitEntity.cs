/*
 * Initializes an entity from a root GameObject using the entity manager.
 */
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public interface IRuntimeInitEntity
    {
        void Initialize(EntityManager entityManager, GameObject root, Entity entity);
    }
}
