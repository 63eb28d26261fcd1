namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// What a path ends at: a traffic node, or a point on another path.
    /// </summary>
    public enum PathConnectionType
    {
        Node,
        PathPoint,
    }
}
