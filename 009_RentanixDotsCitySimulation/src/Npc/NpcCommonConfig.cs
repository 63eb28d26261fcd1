namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// Whether the NPC hash map is kept, and its initial capacity.
    /// </summary>
    public struct NpcCommonConfig
    {
        public bool HashEnabled;
        public int NpcHashMapCapacity;
    }
}
