namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// The kind of road a path lies on.
    /// </summary>
    public enum PathRoadType
    {
        StraightRoad,
        Crossroad,
    }
}
