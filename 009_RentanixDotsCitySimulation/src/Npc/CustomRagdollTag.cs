using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// Marks an entity that is not an NPC but still falls as a ragdoll.
    /// </summary>
    public struct CustomRagdollTag : IComponentData
    {
    }
}
