using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// The agent steers round obstacles by local avoidance.
    /// </summary>
    public struct LocalAvoidanceAgentTag : IComponentData
    {
    }
}
