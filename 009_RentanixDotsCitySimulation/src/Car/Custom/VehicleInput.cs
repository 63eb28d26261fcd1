using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// What the driver asks of a custom-physics vehicle: Throttle and Brake from 0 to 1, Steering
    /// from -1 (left) to 1, Handbrake 0 or 1.
    /// </summary>
    public struct VehicleInput : IComponentData
    {
        public float Throttle;
        public float Steering;
        public float Brake;
        public float Handbrake;
    }
}
