/*
 * Pooled factory that returns raw GameObject instances of one prefab from the shared pool manager.
 * The pool is bound on Awake when autoPopulate is set, or by an explicit Populate call.
 */
using Rentanix.Extensions;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class SimpleGameObjectFactoryBase : MonoBehaviour
    {
        [SerializeField] private bool autoPopulate = true;
        [SerializeField] private Transform parent;
        [SerializeField] private GameObject prefab;
        [SerializeField, Range(0, 1000)] private int poolSize;

        private ObjectPool objectPool;

        protected virtual void Awake()
        {
            if (autoPopulate)
            {
                Populate();
            }
        }

        public void Populate()
        {
            // Once bound, further Populate calls leave the existing pool and its settings
            // unchanged.
            if (objectPool)
                return;

            objectPool = PoolManager.Instance.PoolForObject(prefab.gameObject);
            objectPool.preInstantiateCount = poolSize;
            objectPool.Parent = parent ? parent : transform;
        }

        public GameObject Get()
        {
            return objectPool.Pop();
        }
    }
}
