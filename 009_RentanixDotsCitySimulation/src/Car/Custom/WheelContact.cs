using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// A wheel's contact with the ground: how far its suspension reaches from the mount, whether the
    /// wheel touches the ground and where.
    /// </summary>
    public struct WheelContact : IComponentData
    {
        public float CurrentSuspensionLength;
        public bool IsInContact;
        public float3 Point;
    }
}
