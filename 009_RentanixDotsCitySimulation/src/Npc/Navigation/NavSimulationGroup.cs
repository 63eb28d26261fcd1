/*
 * Empty group placed in SimulationGroup. Preserve keeps its constructor from being stripped, since
 * the world creates groups through reflection.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// NPC navigation around obstacles.
    /// </summary>
    [UpdateInGroup(typeof(SimulationGroup))]
    public class NavSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public NavSimulationGroup()
        {
        }
    }
}
