using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// ForceChangeDuration: the min/max seconds between random lane changes of the driver. A lane
    /// change heads for Destination on the path TargetPathGlobalIndex; ReachedTarget once there,
    /// Complete once the car drives on that path.
    /// </summary>
    public struct TrafficChangeLaneComponent : IComponentData
    {
        public float2 ForceChangeDuration;
        public bool ReachedTarget;
        public float3 Destination;
        public bool IsEndOvertakingTime;
        public bool Complete;
        public bool UseJunction;
        public int TargetPathGlobalIndex;
    }
}
