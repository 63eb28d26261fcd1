using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// Marks an NPC entity.
    /// </summary>
    public struct NpcTag : IComponentData
    {
    }
}
