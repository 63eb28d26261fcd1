/*
 * Distinguishes a regular NPC from the player; Npc is the zero default.
 */
namespace Rentanix.DotsCity.Simulation.Npc
{
    public enum NpcType
    {
        Npc,
        Player,
    }
}
