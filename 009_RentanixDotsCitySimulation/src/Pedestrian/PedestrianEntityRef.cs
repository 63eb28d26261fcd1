using Rentanix.DotsCity.Hybrid.Core;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// A pedestrian's hybrid skin: the GameObject with its Animator that shows the pedestrian entity it is linked to.
    /// </summary>
    public class PedestrianEntityRef : MonoBehaviour, IHybridEntityRef
    {
        public Entity RelatedEntity { get; private set; }

        public Transform Transform => transform;

        public Animator Animator => GetComponent<Animator>();

        public void Initialize(Entity entity, EntityManager entityManager)
        {
            RelatedEntity = entity;
        }
    }
}
