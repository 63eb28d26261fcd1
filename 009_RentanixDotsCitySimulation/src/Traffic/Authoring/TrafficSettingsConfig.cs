using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficSettingsConfig : ScriptableObject
    {
        /// <summary>Mono cars cast their wheel rays in one batch from their manager.</summary>
        public bool JobSystem;
    }
}
