namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Reasons a car idles, as bits combined with |.
    /// </summary>
    [System.Flags]
    public enum TrafficIdleState
    {
        Default = 0,
        NoTarget = 1 << 0,
        Parking = 1 << 1,
        IdleNode = 1 << 2,
        UserCreated = 1 << 3,
        PathComplete = 1 << 4,
        WaitForExitArea = 1 << 5,
        FirstFrameActivate = 1 << 6,
        Collided = 1 << 7,
        BlockedAtLight = 1 << 8,
    }
}
