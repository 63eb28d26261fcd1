using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The driver's input: Throttle from -1 (full reverse or brake) to 1, SteeringInput from -1
    /// (left) to 1, HandbrakeInput 0 or 1.
    /// </summary>
    public struct VehicleInputReader : IComponentData
    {
        public float Throttle;
        public float SteeringInput;
        public float HandbrakeInput;

        public bool Handbrake => HandbrakeInput > 0;

        public static VehicleInputReader GetBrake() => new VehicleInputReader { HandbrakeInput = 1 };
    }
}
