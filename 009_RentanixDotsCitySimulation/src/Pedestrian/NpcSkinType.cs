namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Values are deliberately not contiguous (0, 3, 5). Keep them unchanged, because serialized
    /// settings store the number.
    /// </summary>
    public enum NpcSkinType
    {
        /// <summary>
        /// Default mode. Show rig only when in in the fov of camera.
        /// </summary>
        RigShowOnlyInView = 0,
        /// <summary>
        /// Enable GPU rig.
        /// </summary>
        RigShowAlways = 3,
        /// <summary>
        /// No rig. Only mesh shape.
        /// </summary>
        NoSkin = 5,
    }
}
