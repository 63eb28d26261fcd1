namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A car held up while its light says stop goes back to the pool once it has moved no more
    /// than StuckDistanceDiff metres for ObstacleStuckTime seconds (plus up to as long again by
    /// its remaining distance); with CullOutOfTheCameraOnly only when out of the camera's view.
    /// </summary>
    public struct TrafficAntistuckConfig
    {
        public float ObstacleStuckTime;
        public float StuckDistanceDiff;
        public bool CullOutOfTheCameraOnly;
    }
}
