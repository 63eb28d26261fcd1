using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// Enabled while the agent steers around an obstacle.
    /// </summary>
    public struct EnabledNavigationTag : IComponentData, IEnableableComponent
    {
    }
}
