using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// Enabled when the agent's navigation target is to be worked out again, a car blocking its way.
    /// </summary>
    public struct UpdateNavTargetTag : IComponentData, IEnableableComponent
    {
    }
}
