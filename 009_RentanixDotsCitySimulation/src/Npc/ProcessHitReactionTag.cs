using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// Enabled when the NPC has been hit and its hit reaction is to be played.
    /// </summary>
    public struct ProcessHitReactionTag : IComponentData, IEnableableComponent
    {
    }
}
