namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// Used as a bit index (1 &lt;&lt; type), so there are fewer than 32 values.
    /// </summary>
    public enum TrafficNodeType
    {
        Default,
        Trigger,
        Parking,
        ParkingPoint,
        IdlePoint,
        VehicleDestroyNode,
        Helicopter,
        RoundPlatform,
        SwitchAlign,
        VisualObstacle,
    }
}
