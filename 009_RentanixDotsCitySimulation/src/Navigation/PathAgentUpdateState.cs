using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    /// <summary>
    /// Enabled when the agent's path status has changed and is to be reported.
    /// </summary>
    public struct PathAgentUpdateState : IComponentData, IEnableableComponent
    {
    }
}
