using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficSettings : MonoBehaviour
    {
        public TrafficSettingsConfig TrafficSettingsConfig;
    }
}
