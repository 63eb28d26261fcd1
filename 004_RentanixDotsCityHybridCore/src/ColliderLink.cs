using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// On a collider of a child object: the entity reference of the object it belongs to (the nearest
    /// IHybridEntityRef among its parents), none if no parent has one.
    /// </summary>
    public class ColliderLink : MonoBehaviour
    {
        public IHybridEntityRef HybridEntityRef { get; private set; }

        private void Awake()
        {
            HybridEntityRef = GetComponentInParent<IHybridEntityRef>(true);
        }
    }
}
