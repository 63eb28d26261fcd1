using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// An NPC that falls as a ragdoll when it dies; Activated once the ragdoll has taken over, pushed along ForceDirection.
    /// </summary>
    public struct RagdollComponent : IComponentData
    {
        public bool Activated;
        public float3 ForceDirection;
    }
}
