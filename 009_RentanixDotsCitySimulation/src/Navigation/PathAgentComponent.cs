/*
 * Carries one agent's current path status as a PathStatus value.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    public struct PathAgentComponent : IComponentData
    {
        public PathStatus Status;
    }
}
