namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// NoDestinationReact: what a car does with no path to take. MinDistanceToTargetRouteNode: how
    /// close a car on a custom route comes to its end point to complete it.
    /// MaxDistanceFromPreviousLightSQ: a car held nearer than its square root to the lane node it
    /// passed before may take another path from there.
    /// </summary>
    public struct TrafficDestinationConfig
    {
        public NoDestinationReactType NoDestinationReact;
        public float MinDistanceToTargetRouteNode;
        public float MaxDistanceFromPreviousLightSQ;
    }
}
