namespace Rentanix.DotsCity.Simulation.Traffic.Obstacle
{
    /// <summary>
    /// Why a car has its obstacle. Undefined: none, or a light; DefaultPath: a car ahead of it on
    /// its path or at the start of its next path.
    /// </summary>
    public enum ObstacleType : byte
    {
        Undefined = 0,
        JamCase_1,
        Intersect_2_TargetCarCloseToIntersectPoint,
        Intersect_3_OtherHasPriority,
        DefaultPath,
        FewChangeLaneCars,
    }
}
