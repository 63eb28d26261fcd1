namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Where a spawned car is placed: InitTransform puts it at the position and rotation the
    /// caller gives, or at the spawn point on its path when none is given.
    /// </summary>
    public enum LocationType
    {
        InitTransform,
    }
}
