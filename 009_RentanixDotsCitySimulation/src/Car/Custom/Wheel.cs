using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// A wheel's radius and how far its suspension reaches below its mount.
    /// </summary>
    public struct Wheel : IComponentData
    {
        public float Radius;
        public float SuspensionLength;
    }
}
