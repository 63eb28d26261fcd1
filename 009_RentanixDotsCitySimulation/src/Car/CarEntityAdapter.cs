/*
 * Feeds driving input from the entity simulation into a car GameObject. Awake finds the car's
 * IVehicleInput and, if one is assigned, its light component. UpdateInput is then called with a
 * VehicleInputReader and copies throttle, steering and handbrake onto that input.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Useful for entity Car. Copies input values from <see cref="VehicleInputReader"/>.
    /// </summary>
    [RequireComponent(typeof(PhysicsSwitcher))]
    public class CarEntityAdapter : PhysicsHybridEntityAdapter
    {
        /// <summary>
        /// TryGetComponent searches the whole GameObject that carries this component, so any
        /// component on that object works; if none implements ICarLight, CarLight stays null.
        /// </summary>
        [Tooltip("Reference to the Component with <b>ICarLight</b> component. If the car doesn't use light, then ignore this field")]
        [SerializeField] private Component carLightBase;

        private IVehicleInput input;

        public ICarLight CarLight { get; private set; }

        private void Awake()
        {
            input = GetComponent<IVehicleInput>();

            if (carLightBase != null)
            {
                if (carLightBase.TryGetComponent(out ICarLight carLight))
                    CarLight = carLight;
            }
        }

        /// <summary>
        /// Does nothing while Enabled is false, so the car keeps its last throttle, steering and
        /// handbrake values.
        /// </summary>
        public void UpdateInput(in VehicleInputReader vehicleInputReader)
        {
            if (!Enabled)
                return;

            input.Throttle = vehicleInputReader.Throttle;
            input.Steering = vehicleInputReader.SteeringInput;
            input.Handbrake = vehicleInputReader.Handbrake;
        }
    }
}
