using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// Whether a pedestrian entity is a regular NPC or the player.
    /// </summary>
    public struct NpcTypeComponent : IComponentData
    {
        public NpcType Type;
    }
}
