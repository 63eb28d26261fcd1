namespace Rentanix.DotsCity.Simulation.Navigation
{
    /// <summary>
    /// How many agents get a path per update, and how many nodes a path search holds.
    /// </summary>
    public struct PathAgentConfig
    {
        public int AgentCount;
        public int BufferSize;
    }
}
