namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// A car counts as blocking an agent's way within MaxDistanceToObstacleSQ (squared metres) and
    /// MaxHeightDiff of height; the target is worked out again at most every RecalcFrequency
    /// seconds, and for an agent with local avoidance only once the car has moved more than
    /// ObstacleThresholdDistanceSQ (squared metres).
    /// </summary>
    public struct NavAgentConfig
    {
        public float MaxDistanceToObstacleSQ;
        public float MaxHeightDiff;
        public float RecalcFrequency;
        public float ObstacleThresholdDistanceSQ;
    }
}
