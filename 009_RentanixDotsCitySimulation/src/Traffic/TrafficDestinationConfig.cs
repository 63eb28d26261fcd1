namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// NoDestinationReact: what a car does with no path to take.
    /// </summary>
    public struct TrafficDestinationConfig
    {
        public NoDestinationReactType NoDestinationReact;
    }
}
