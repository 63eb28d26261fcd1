namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// The shape of a path's waypoints.
    /// </summary>
    public enum PathCurveType
    {
        StraightLine,
        BezierCubic,
    }
}
