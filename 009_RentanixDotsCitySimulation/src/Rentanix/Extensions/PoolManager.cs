/*
 * A lazily created singleton that makes one ObjectPool GameObject per prefab on first request, as
 * a child of itself, and reuses it afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Extensions
{
    /// <summary>
    /// Keeps one ObjectPool per prefab.
    /// </summary>
    public class PoolManager : MonoBehaviour
    {
        private static PoolManager instance;

        private readonly Dictionary<GameObject, ObjectPool> pools = new Dictionary<GameObject, ObjectPool>();

        public static PoolManager Instance
        {
            get
            {
                // Unity's null check is also true for a destroyed component, so a destroyed
                // manager is replaced by a new one.
                if (instance == null)
                {
                    instance = new GameObject(nameof(PoolManager)).AddComponent<PoolManager>();
                }

                return instance;
            }
        }

        public ObjectPool PoolForObject(GameObject prefab)
        {
            // A pool whose object was destroyed counts as missing and is recreated under the same
            // prefab key.
            if (!pools.TryGetValue(prefab, out var pool) || pool == null)
            {
                pool = new GameObject($"Pool ({prefab.name})").AddComponent<ObjectPool>();
                pool.transform.SetParent(transform, false);
                pool.Prefab = prefab;
                pools[prefab] = pool;
            }

            return pool;
        }
    }
}
