namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// MaxDistanceToObstacle: the distance in metres between car centres a car keeps from the
    /// car ahead when standing; its braking distance is added while it moves.
    /// </summary>
    public struct TrafficObstacleConfig
    {
        public float MaxDistanceToObstacle;
    }
}
