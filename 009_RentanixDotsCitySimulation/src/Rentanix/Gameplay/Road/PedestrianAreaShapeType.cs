namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// The shape of a pedestrian spawn area.
    /// </summary>
    public enum PedestrianAreaShapeType
    {
        Circle,
        Box,
    }
}
