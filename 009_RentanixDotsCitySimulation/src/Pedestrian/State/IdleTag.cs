using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Enabled while the pedestrian stands still.
    /// </summary>
    public struct IdleTag : IComponentData, IEnableableComponent
    {
    }
}
