namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// How pedestrians sit down on and get up from a bench seat, and how long they sit.
    /// </summary>
    public struct BenchConfig
    {
        public float SittingRotationSpeed;
        public float SittingMovementSpeed;
        public float SitPointDistanceSQ;
        public float EntryDistance;
        public float MinSittingTime;
        public float MaxSittingTime;
    }
}
