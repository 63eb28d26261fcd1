using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled when the pedestrian leaves its custom animation.
    /// </summary>
    public struct ExitCustomAnimationTag : IComponentData, IEnableableComponent
    {
    }
}
