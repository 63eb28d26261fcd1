using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled for one frame when a pedestrian has reached its destination, where the destination config invokes
    /// post-reach events.
    /// </summary>
    public struct PostReachEventTag : IComponentData, IEnableableComponent
    {
    }
}
