using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Extensions
{
    public static class ObjectPoolHelper
    {
        internal static readonly Dictionary<GameObject, ObjectPool> Owners = new Dictionary<GameObject, ObjectPool>();

        /// <summary>
        /// Gives a popped instance back to its pool; an object from no pool is destroyed.
        /// </summary>
        public static void ReturnToPool(this GameObject instance)
        {
            if (Owners.TryGetValue(instance, out var pool) && pool != null)
            {
                pool.Push(instance);
            }
            else
            {
                Object.Destroy(instance);
            }
        }
    }
}
