using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// Marks an agent whose locomotion is driven from outside the default movement.
    /// </summary>
    public struct CustomLocomotionTag : IComponentData
    {
    }
}
