/*
 * A ScriptableObject asset type whose nested enum picks one of three avoidance modes, where
 * Disabled turns avoidance off.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public class AgentsNavigationSettingsConfig : ScriptableObject
    {
        public enum AvoidanceType
        {
            Disabled,
            SonarAvoidance,
            ReciprocalAvoidance,
        }
    }
}
