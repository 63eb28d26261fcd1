using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// The scene's traffic settings; TrafficSettingsEntityBaker bakes its config assets into
    /// singleton config entities, and its car prefabs into the car prefab entities the spawner
    /// makes cars from.
    /// </summary>
    public class TrafficSettings : MonoBehaviour
    {
        public TrafficSpawnerConfig TrafficSpawnerConfig;
        public TrafficSettingsConfig TrafficSettingsConfig;
        public System.Collections.Generic.List<GameObject> CarPrefabs = new System.Collections.Generic.List<GameObject>();
    }
}
