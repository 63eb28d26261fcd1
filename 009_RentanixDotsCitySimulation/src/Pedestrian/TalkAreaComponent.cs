using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Marks a pedestrian spawned in a talking group of a talk area.
    /// </summary>
    public struct TalkAreaComponent : IComponentData
    {
    }
}
