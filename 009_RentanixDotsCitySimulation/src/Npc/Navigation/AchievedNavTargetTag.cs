using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// The agent has reached its navigation target.
    /// </summary>
    public struct AchievedNavTargetTag : IComponentData
    {
    }
}
