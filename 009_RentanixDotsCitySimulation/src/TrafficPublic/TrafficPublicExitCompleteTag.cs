using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// Enabled when the passengers of a public vehicle at a station got off.
    /// </summary>
    public struct TrafficPublicExitCompleteTag : IComponentData, IEnableableComponent
    {
    }
}
