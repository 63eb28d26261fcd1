namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The point of a car that must reach its custom destination: its centre, front or back.
    /// </summary>
    public enum VehicleBoundsPoint : byte
    {
        Default,
        ForwardPoint,
        BackwardPoint,
    }
}
