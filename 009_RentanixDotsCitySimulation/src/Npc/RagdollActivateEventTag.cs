using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// Added when the NPC dies and falls as a ragdoll.
    /// </summary>
    public struct RagdollActivateEventTag : IComponentData
    {
    }
}
