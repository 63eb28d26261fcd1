namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// None is the plain waypoint that Default nodes are.
    /// </summary>
    public enum PedestrianNodeType
    {
        Default,
        None = Default,
        Walkway,
        Pathway,
        Crosswalk,
        HalfCrosswalk,
        TrafficBridgeCrosswalk,
        Seat,
        Idle,
        Parking,
        PublicTraffic,
        PublicTraffic_Leave,
        Destruction,
        TriggerSingle,
        TriggerLoop,
    }
}
