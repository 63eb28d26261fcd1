using System;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Flags values must be distinct powers of two so they combine with bitwise OR. The next value
    /// is 16.
    /// </summary>
    [Flags]
    public enum PathOptions
    {
        None = 0,
        /// <summary>
        /// Crossroad entry path flag.
        /// </summary>
        EnterOfCrossroad = 1,
        /// <summary>
        /// Custom node path flag.
        /// </summary>
        HasCustomNode = 2,
        /// <summary>
        /// Rail path flag that defines path for train locomotive.
        /// </summary>
        Rail = 4,
        /// <summary>
        /// Defines that path has opposite lane.
        /// </summary>
        HasOppositeLane = 8,
    }
}
