using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Added when the pedestrian enters a seat node.
    /// </summary>
    public struct ProcessEnterSeatNodeTag : IComponentData
    {
    }
}
