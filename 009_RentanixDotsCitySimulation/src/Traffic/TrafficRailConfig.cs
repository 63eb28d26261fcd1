namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// How vehicles on rails keep to the rail line: the distance off the line in metres that is
    /// corrected, the sideways speed of the correction in m/s and the turn rate of the rotation lerp.
    /// </summary>
    public struct TrafficRailConfig
    {
        public float MaxDistanceToRailLine;
        public float LateralSpeed;
        public float RotationLerpSpeed;
    }
}
