using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Added when the pedestrian enters a public traffic station node.
    /// </summary>
    public struct ProcessEnterTrafficStationNodeTag : IComponentData
    {
    }
}
