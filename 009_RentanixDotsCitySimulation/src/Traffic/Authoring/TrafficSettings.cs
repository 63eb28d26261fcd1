using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// The scene's traffic settings; TrafficSettingsEntityBaker bakes its config assets into
    /// singleton config entities.
    /// </summary>
    public class TrafficSettings : MonoBehaviour
    {
        public TrafficSpawnerConfig TrafficSpawnerConfig;
        public TrafficSettingsConfig TrafficSettingsConfig;
    }
}
