using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Enabled while the pedestrian's custom animation waits for its skin to load.
    /// </summary>
    public struct WaitForCustomAnimationTag : IComponentData, IEnableableComponent
    {
    }
}
