using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Marks a spawn area whose pedestrians stand in talking groups.
    /// </summary>
    public struct NodeTalkAreaTag : IComponentData
    {
    }
}
