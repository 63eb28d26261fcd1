using System;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Byte flags. The next free value is 4.
    /// </summary>
    [Flags]
    public enum TrafficAdditionalSettings : byte
    {
        None = 0,
        HasRotationLerp = 1,
        HasRailRotationLerp = 2,
    }

    /// <summary>
    /// Disabled = 0 so that zeroed settings skip NPC detection.
    /// </summary>
    public enum DetectNpcMode
    {
        Disabled,
        /// <summary>
        /// Raycast with npc via calculating with squared distance only.
        /// </summary>
        Calculate,
        /// <summary>
        /// Raycast with pedestrian layer mask.
        /// </summary>
        Raycast,
    }

    /// <summary>
    /// Hybrid is 0 and therefore the default for zeroed settings.
    /// </summary>
    public enum DetectObstacleMode
    {
        /// <summary>
        /// Detect obstacle based on close npcs and side raycast.
        /// </summary>
        Hybrid,
        /// <summary>
        /// Detect npcs by calculation with the squared distance of the close npcs.
        /// </summary>
        CalculateOnly,
        /// <summary>
        /// Detect only one ray cast.
        /// </summary>
        RaycastOnly
    }
}
