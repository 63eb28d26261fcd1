using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled when the pedestrian has reached a target (pathway) node.
    /// </summary>
    public struct ReachTargetTag : IComponentData, IEnableableComponent
    {
    }
}
