using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled for the frames in which the car casts ahead for obstacles (TrafficEnableRaycastSystem).
    /// </summary>
    public struct TrafficRaycastTag : IComponentData, IEnableableComponent
    {
    }
}
