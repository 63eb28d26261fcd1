/*
 * Requires implementers to expose one parameterless event that subscribers can attach to.
 */
using System;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public interface IRuntimeGraph
    {
        /// <summary>
        /// Handlers get no arguments, so they receive no details about the change.
        /// </summary>
        event Action OnGraphChanged;
    }
}
