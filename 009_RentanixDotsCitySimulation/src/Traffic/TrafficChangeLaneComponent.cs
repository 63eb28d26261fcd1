using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// ForceChangeDuration: the min/max seconds between random lane changes of the driver.
    /// </summary>
    public struct TrafficChangeLaneComponent : IComponentData
    {
        public float2 ForceChangeDuration;
    }
}
