using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// Marks an agent moved by another system than the default movement.
    /// </summary>
    public struct CustomMovementTag : IComponentData
    {
    }
}
