namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// How close (squared) a pedestrian must come to its destination point to have reached it.
    /// </summary>
    public struct DestinationConfig
    {
        public float AchieveDistanceSQ;
        public bool InvokePostReachEvent;
    }
}
