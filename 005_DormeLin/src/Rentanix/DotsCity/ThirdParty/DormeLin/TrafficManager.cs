/*
 * Holds reachability counts for a road-network node, and provides a scene-level singleton that
 * forwards traffic density changes and forced spawns to the ECS traffic code.
 */
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.DormeLin
{
    public struct RoadNetworkReachability
    {
        public int ReachableFromHere;
        public int CanReachHere;
        public int TotalNodes;

        /// <summary>
        /// Gives the share of all nodes reachable from here, so 30 of 120 gives 0.25, and a zero or
        /// negative total returns 0 instead of dividing.
        /// </summary>
        public float OutboundFraction
        {
            get
            {
                if (TotalNodes <= 0) return 0;
                return (float)ReachableFromHere / TotalNodes;
            }
        }

        public float InboundFraction
        {
            get
            {
                if (TotalNodes <= 0) return 0;
                return (float)CanReachHere / TotalNodes;
            }
        }
    }

    public class TrafficManager : MonoBehaviour
    {
        public TrafficSpawnerSettingsAuthoring settings;
        /// <summary>
        /// Starts at -1 so the first SetTrafficDensity call applies, while later calls with an
        /// unchanged count return early.
        /// </summary>
        private int _lastCount = -1;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it points to the most recently awakened
        /// manager until some manager is destroyed.
        /// </summary>
        public static TrafficManager Instance { get; set; }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            Instance = null;
        }

        public void SetTrafficDensity(int count)
        {
            if (_lastCount == count)
            {
                return;
            }

            _lastCount = count;

            var world = World.DefaultGameObjectInjectionWorld;
            // Finishes every scheduled job before the density change, so no job is still using
            // entity data while the settings change.
            world.EntityManager.CompleteAllTrackedJobs();
            settings.ChangeDensity(count, true, Camera.main, 0f);
        }

        public void ForceSpawn()
        {
            var world = World.DefaultGameObjectInjectionWorld;
            var trafficSpawnerSystem = world.GetExistingSystemManaged<Rentanix.DotsCity.Simulation.Traffic.TrafficSpawnerSystem>();

            trafficSpawnerSystem.AddCars(true);
        }
    }
}
