/*
 * Keeps one object pool per hybrid shape prefab and hands out instances by skin index. Populate
 * puts the default prefab's pool under key -1 and one pool per override entry under its SkinIndex.
 * Awake runs Populate when autoPopulate is set; otherwise it must be called before Get. A second
 * Populate call throws, because Dictionary.Add finds key -1 already present.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    using System;
    using System.Collections.Generic;
    using Rentanix.Extensions;
    using UnityEngine;

    public class HybridShapeFactory : MonoBehaviour
    {
        [Serializable]
        private class CustomShapeData
        {
            public int SkinIndex;
            public GameObject Prefab;
        }

        [SerializeField] private bool autoPopulate = true;
        [SerializeField] private Transform parent;
        [SerializeField] private GameObject prefab;

        [Tooltip("Override the hybrid shape for a specific pedestrian. The <b>SkinIndex</b> is the index of the pedestrian according to the <b>Prefab entity data</b>")]
        [SerializeField] private List<CustomShapeData> overridenShapes = new List<CustomShapeData>();

        [SerializeField]
        [Range(0, 1000)]
        private int poolSize;

        /// <summary>
        /// Key -1 holds the default pool; other keys are overridden skin indices.
        /// </summary>
        private Dictionary<int, ObjectPool> pools = new Dictionary<int, ObjectPool>();

        protected virtual void Awake()
        {
            if (autoPopulate)
            {
                Populate();
            }
        }

        public void Populate()
        {
            var pool = CreatePool(prefab);
            pools.Add(-1, pool);

            foreach (var customPrefabData in overridenShapes)
            {
                var currentPool = CreatePool(customPrefabData.Prefab);

                if (!pools.ContainsKey(customPrefabData.SkinIndex))
                {
                    pools.Add(customPrefabData.SkinIndex, currentPool);
                }
                else
                {
                    // When two entries share a skin index, the first one wins and the later one is
                    // only logged.
                    Debug.LogError($"HybridShapeFactory. {customPrefabData.SkinIndex} skin index duplicated");
                }
            }
        }

        public GameObject Get(int skinIndex)
        {
            if (pools.TryGetValue(skinIndex, out var objectPool))
            {
                return objectPool.Pop(null);
            }

            // Any skin without an override gets the default prefab; for example, 7 falls back here
            // when only 3 is overridden. This throws if Populate has not run.
            return pools[-1].Pop(null);
        }

        private ObjectPool CreatePool(GameObject prefab)
        {
            var pool = PoolManager.Instance.PoolForObject(prefab.gameObject);
            // Every pool, default or override, gets the same poolSize, which is limited to the 0
            // to 1000 range.
            pool.preInstantiateCount = poolSize;
            // When no parent is assigned, pooled objects go under this component's own transform.
            pool.Parent = parent != null ? parent : transform;

            return pool;
        }
    }
}
