using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// A wheel's step input, written by VehicleToWheelsSystem: its steered mount in the vehicle's
    /// space and in the world, the vehicle's up, the vehicle's mass, and the drive, brake and
    /// handbrake torques on the wheel.
    /// </summary>
    public struct WheelInput : IComponentData
    {
        public RigidTransform LocalTransform;
        public RigidTransform LocalToWorld;
        public float3 Up;
        public float MassMultiplier;
        public float Torque;
        public float Brake;
        public float Handbrake;
    }
}
