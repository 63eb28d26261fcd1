/*
 * Holds throttle, steering and handbrake values set by other code for IVehicleInput readers;
 * SwitchEnabledState toggles the component.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Mono
{
    public class TrafficHybridInputControl : MonoBehaviour, Car.IVehicleInput
    {
        public float Throttle { get; set; }
        public float Steering { get; set; }
        public bool Handbrake { get; set; }

        public void SwitchEnabledState(bool isEnabled)
        {
            enabled = isEnabled;
        }
    }
}
