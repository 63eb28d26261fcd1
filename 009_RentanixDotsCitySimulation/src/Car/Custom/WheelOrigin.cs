using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// Where a wheel's suspension is mounted on its vehicle (Value, in the vehicle's space), the
    /// offset of the wheel's pivot from its centre, and InversionValue, -1 for a wheel turned to face
    /// backwards (it spins the other way round its axle), else 1.
    /// </summary>
    public struct WheelOrigin : IComponentData
    {
        public RigidTransform Value;
        public float3 Offset;
        public float InversionValue;
    }
}
