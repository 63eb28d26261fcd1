using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// Enabled while the passengers of a public vehicle at a station get off.
    /// </summary>
    public struct TrafficPublicProccessExitTag : IComponentData, IEnableableComponent
    {
    }
}
