using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// A wheel's spin round its axle: the angle (radians) and the speed (radians a second).
    /// </summary>
    public struct WheelOutput : IComponentData
    {
        public float Rotation;
        public float RotationSpeed;
    }
}
