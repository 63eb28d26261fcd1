using System;
using System.Collections.Generic;
using Rentanix.DotsCity.Simulation.Traffic;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Factory.Traffic
{
    /// <summary>
    /// The scene's pool of car hulls: GameObjects made from the hull prefab of each entity type
    /// and car model, handed to cars and taken back when they leave.
    /// </summary>
    public class TrafficCarPoolGlobal : MonoBehaviour
    {
        [Serializable]
        public class HullPrefab
        {
            public EntityType EntityType;
            public int CarModel;
            public GameObject Prefab;
        }

        [SerializeField] private List<HullPrefab> hullPrefabs = new List<HullPrefab>();

        private readonly Dictionary<(EntityType, int), Stack<GameObject>> pooled = new Dictionary<(EntityType, int), Stack<GameObject>>();

        public List<HullPrefab> HullPrefabs => hullPrefabs;

        /// <summary>
        /// A hull of the model, from the pool or a new one; null when the pool has no prefab for it.
        /// </summary>
        public GameObject GetCarGo(EntityType entityType, int model)
        {
            if (pooled.TryGetValue((entityType, model), out var stack) && stack.Count > 0)
            {
                var carGo = stack.Pop();
                carGo.SetActive(true);
                return carGo;
            }

            var hullPrefab = hullPrefabs.Find(item => item.EntityType == entityType && item.CarModel == model);

            if (hullPrefab == null || hullPrefab.Prefab == null)
            {
                return null;
            }

            var instance = Instantiate(hullPrefab.Prefab, transform);
            instance.SetActive(true);
            return instance;
        }

        /// <summary>
        /// Takes a hull back: it is hidden until a car of its model needs one.
        /// </summary>
        public void ReturnCarGo(EntityType entityType, int model, GameObject carGo)
        {
            carGo.SetActive(false);

            if (!pooled.TryGetValue((entityType, model), out var stack))
            {
                pooled[(entityType, model)] = stack = new Stack<GameObject>();
            }

            stack.Push(carGo);
        }
    }
}
