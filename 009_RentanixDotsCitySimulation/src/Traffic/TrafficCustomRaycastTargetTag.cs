using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled while other cars' casts look for this car, as for a car moving backward.
    /// </summary>
    public struct TrafficCustomRaycastTargetTag : IComponentData, IEnableableComponent
    {
    }
}
