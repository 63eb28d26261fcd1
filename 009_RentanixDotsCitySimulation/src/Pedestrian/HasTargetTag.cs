using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled while the pedestrian walks to its destination node.
    /// </summary>
    public struct HasTargetTag : IComponentData, IEnableableComponent
    {
    }
}
