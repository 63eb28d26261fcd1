namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Explicit values, persisted in settings.
    /// </summary>
    public enum IntersectCalculationMethod
    {
        /// <summary>
        /// Only Distance check.
        /// </summary>
        Distance = 0,
        /// <summary>
        /// Project and collider bounds test.
        /// </summary>
        ProjectAndBounds = 1,
        /// <summary>
        /// Collider bounds test.
        /// </summary>
        Bounds = 2,
    }
}
