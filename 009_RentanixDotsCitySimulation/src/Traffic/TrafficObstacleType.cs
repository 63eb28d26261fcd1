namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// What a TrafficObstacleTag marks: a car waits for a player in its way before going round it.
    /// </summary>
    public enum TrafficObstacleType : byte
    {
        Dynamic,
        Player,
    }
}
