/*
 * Base MonoBehaviour that lets light controllers receive VehicleLightComponent state as an
 * ICarLight.
 */
using Rentanix.DotsCity.Simulation.Traffic;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    public abstract class CarLightBase : MonoBehaviour, ICarLight
    {
        public abstract void UpdateState(in VehicleLightComponent vehicleLightComponent);
    }
}
