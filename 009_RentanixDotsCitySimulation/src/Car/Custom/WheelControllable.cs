using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// How the vehicle's input reaches a wheel: its full steering lock (radians, 0 for a wheel that
    /// does not steer), its share of the engine's torque, and its brake and handbrake torques at full
    /// input.
    /// </summary>
    public struct WheelControllable : IComponentData
    {
        public float MaxSteeringAngle;
        public float DriveRate;
        public float BrakeRate;
        public float HandbrakeRate;
    }
}
