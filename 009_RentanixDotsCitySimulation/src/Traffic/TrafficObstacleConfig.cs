namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// MaxDistanceToObstacle: the distance in metres between car centres a car keeps from the
    /// car ahead when standing; its braking distance is added while it moves. A car changing lane
    /// yields to a car on the target lane within MaxDistanceToObstacle of it, or within
    /// MaxDistanceToObstacleChangeLane once nearer its change point than
    /// CloseDistanceToChangeLanePoint, and to another car changing to within
    /// MaxDistanceToObstacleChangeLane of its change point. A car held at a light node for StuckTime
    /// seconds in a row takes another path there (TrafficAvoidJamSystem), one of its traffic group
    /// unless IgnoreGroup.
    /// </summary>
    public struct TrafficObstacleConfig
    {
        public float MaxDistanceToObstacle;
        public float CloseDistanceToChangeLanePoint;
        public float MaxDistanceToObstacleChangeLane;
        public float StuckTime;
        public bool IgnoreGroup;
    }
}
