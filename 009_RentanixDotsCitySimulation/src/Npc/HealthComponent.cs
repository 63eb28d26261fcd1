using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// Where the NPC was last hit and from which direction.
    /// </summary>
    public struct HealthComponent : IComponentData
    {
        public float3 HitPosition;
        public float3 HitDirection;
    }
}
