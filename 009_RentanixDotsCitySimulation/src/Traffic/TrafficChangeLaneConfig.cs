namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A car held up by a slower car ahead on its path changes to a free parallel lane: its change
    /// point lies ChangeLaneDistance ahead on that lane, no lane change starts nearer the path end
    /// than MinChangeLaneOffset, and the change ends within the square root of AchieveDistanceSQ of
    /// the change point.
    /// </summary>
    public struct TrafficChangeLaneConfig
    {
        public float ChangeLaneDistance;
        public float MinChangeLaneOffset;
        public float AchieveDistanceSQ;
    }
}
