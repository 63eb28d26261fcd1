namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// How a spawned car picks its first path: FollowTarget takes the path of the start node that
    /// the caller names.
    /// </summary>
    public enum TrafficCustomInitType
    {
        FollowTarget,
    }
}
