using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// An NPC that falls as a ragdoll when it dies; Activated once the ragdoll has taken over.
    /// </summary>
    public struct RagdollComponent : IComponentData
    {
        public bool Activated;
    }
}
