/*
 * Pooled factory that hands out a component of type T from instances of one prefab, taken from a
 * shared pool manager. Populate binds the pool and must run before Get; Awake does this when
 * autoPopulate is set.
 */
using Rentanix.Extensions;
using System;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class SimpleFactoryBase<T> : MonoBehaviour where T : Behaviour
    {
        [SerializeField] private bool autoPopulate = true;
        [SerializeField] private Transform parent;
        [SerializeField] private T prefab;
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
            objectPool = PoolManager.Instance.PoolForObject(prefab.gameObject);
            objectPool.preInstantiateCount = poolSize;
            // Without an assigned parent, pooled instances go under this factory's transform.
            objectPool.Parent = parent ? parent : transform;
        }

        public T Get()
        {
            var pooledGameObject = objectPool.Pop();
            return pooledGameObject.GetComponent<T>();
        }
    }
}
