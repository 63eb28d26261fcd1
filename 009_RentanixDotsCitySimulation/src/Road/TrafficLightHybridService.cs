using System;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Lets MonoBehaviour code force a light handler to a state by its ID, release it, and hear of
    /// every state change.
    /// </summary>
    public class TrafficLightHybridService : MonoBehaviour
    {
        private TrafficLightHybridDataSystem dataSystem;

        public event Action<int, LightState> OnStateChanged;

        private void Start()
        {
            var world = World.DefaultGameObjectInjectionWorld;
            dataSystem = world.GetExistingSystemManaged<TrafficLightHybridDataSystem>();
            dataSystem.Initialize();
            world.GetExistingSystemManaged<TrafficLightHybridEventSystem>().Initialize(this);
        }

        public bool SetForceState(int id, LightState lightState) => dataSystem.SetForceState(id, lightState);

        public bool RemoveForceState(int id) => dataSystem.RemoveForceState(id);

        public void UpdateState(int id, LightState lightState)
        {
            OnStateChanged?.Invoke(id, lightState);
        }
    }
}
