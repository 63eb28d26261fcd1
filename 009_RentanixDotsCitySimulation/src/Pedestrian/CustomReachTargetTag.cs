using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Marks a pedestrian whose arrival is handled by its custom route.
    /// </summary>
    public struct CustomReachTargetTag : IComponentData, IEnableableComponent
    {
    }
}
