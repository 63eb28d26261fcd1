/*
 * NPC settings read by NpcCommonConfigAuthoring; when RegisterHashmap is off, the baker ignores
 * the capacity and bakes zero.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Npc.Authoring
{
    [CreateAssetMenu(menuName = "Rentanix/City/Configs/Level/Npc/NpcCommonSettingsConfig", fileName = "NpcCommonSettingsConfig")]
    public class NpcCommonSettingsConfig : ScriptableObject
    {
        [SerializeField] private bool registerHashmap = true;

        [Tooltip("Initial capacity of the hashmap containing data about the NPC (position, state, etc...)")]
        [SerializeField][Range(0, 200000)] private int npcHashMapCapacity = 300;


        public bool RegisterHashmap => registerHashmap;

        public int NpcHashMapCapacity => npcHashMapCapacity;
    }
}
