using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Enabled while the pedestrian plays a custom animation.
    /// </summary>
    public struct HasCustomAnimationTag : IComponentData, IEnableableComponent
    {
    }
}
