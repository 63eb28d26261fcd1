namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// MaxCarsCount cars are spawned at start, MinSpawnCarDistance metres apart on a lane.
    /// </summary>
    public struct TrafficSpawnerConfigBlob
    {
        public int MaxCarsCount;
        public float MinSpawnCarDistance;
    }
}
