namespace Rentanix.DotsCity.Simulation.Traffic.Obstacle
{
    /// <summary>
    /// How a car approaches what is ahead: the approach type and the speed it may keep (-1 none).
    /// </summary>
    public struct ApproachData
    {
        public ApproachType ApproachType;
        public float Speed;

        public static ApproachData GetDefault() => new ApproachData { ApproachType = ApproachType.None, Speed = -1 };
    }
}
