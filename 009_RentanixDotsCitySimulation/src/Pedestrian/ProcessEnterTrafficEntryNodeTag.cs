using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Added when the pedestrian leaves a public traffic vehicle at its entry node.
    /// </summary>
    public struct ProcessEnterTrafficEntryNodeTag : IComponentData
    {
    }
}
