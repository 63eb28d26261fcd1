namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// NoDestinationReact: what a car does with no path to take. MinDistanceToTargetRouteNode: how
    /// close a car on a custom route comes to its end point to complete it.
    /// </summary>
    public struct TrafficDestinationConfig
    {
        public NoDestinationReactType NoDestinationReact;
        public float MinDistanceToTargetRouteNode;
    }
}
