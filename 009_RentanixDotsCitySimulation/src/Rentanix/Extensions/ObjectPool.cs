using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Extensions
{
    /// <summary>
    /// Instances of one prefab, made ahead of time and kept inactive under Parent until popped.
    /// </summary>
    public class ObjectPool : MonoBehaviour
    {
        private readonly Stack<GameObject> pooled = new Stack<GameObject>();
        private int preInstantiate;
        private Transform parent;

        public GameObject Prefab { get; set; }

        /// <summary>
        /// Setting it makes instances until that many wait in the pool.
        /// </summary>
        public int preInstantiateCount
        {
            get => preInstantiate;
            set
            {
                preInstantiate = value;

                while (pooled.Count < preInstantiate)
                {
                    var instance = Instantiate(Prefab, Parent);
                    instance.SetActive(false);
                    pooled.Push(instance);
                }
            }
        }

        public Transform Parent
        {
            get => parent != null ? parent : transform;
            set
            {
                parent = value;

                foreach (var instance in pooled)
                {
                    instance.transform.SetParent(Parent, false);
                }
            }
        }

        /// <summary>
        /// An active instance: a pooled one, or a new one when the pool is empty.
        /// </summary>
        public GameObject Pop(Transform newParent = null)
        {
            var instance = pooled.Count > 0 ? pooled.Pop() : Instantiate(Prefab, Parent);
            instance.transform.SetParent(newParent != null ? newParent : Parent, false);
            instance.SetActive(true);
            ObjectPoolHelper.Owners[instance] = this;
            return instance;
        }

        /// <summary>
        /// Takes an instance back: inactive, under Parent, ready for the next Pop.
        /// </summary>
        public void Push(GameObject instance)
        {
            instance.SetActive(false);
            instance.transform.SetParent(Parent, false);
            pooled.Push(instance);
        }
    }
}
