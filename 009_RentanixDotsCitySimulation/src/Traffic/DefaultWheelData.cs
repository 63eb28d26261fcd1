/*
 * Wheel setup: owning vehicle, initial rotation, wheel base, a steering flag, a signed byte
 * inverse value and the current angle.
 */
using Unity.Entities;
using Unity.Mathematics;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct DefaultWheelData : IComponentData, IQueryTypeParameter
    {
        public Entity VehicleEntity;
        public quaternion InitialRotation;
        public float WheelBase;
        public bool Steering;
        public sbyte InverseValue;
        public float Angle;
    }
}
